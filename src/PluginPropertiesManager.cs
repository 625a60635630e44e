using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using WELNEVEL.Framework.Rawe.Core;

using NLog;

using WELNEVEL.SystemEx.Extension.ObjectExtensions;
using WELNEVEL.SystemEx.Utils;

namespace WELNEVEL.Framework.Rawe
{
  /// <summary>
  /// Assembly plugin settings manager
  /// </summary>
  [Export(typeof(IPluginPropertiesManager)), PartCreationPolicy(CreationPolicy.Shared)]
  public class PluginPropertiesManager : IPartImportsSatisfiedNotification, IPluginPropertiesManager
  {
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Plugin settings imported by MEF.
    /// </summary>
    [ImportMany(AllowRecomposition = true)]
    private List<IPluginProperties> _properties = null;

    /// <summary>
    /// Configuration section helper implementation to manage a plugin settings persisted in a configuration (app.config/web.config section)
    /// </summary>    
    [Import(AllowDefault = true)]
    private IPluginPropertiesConfigurationSectionHelper _configurationSectionHelper = null;

    public virtual IPluginProperties[] PluginProperties
    {
      get
      {
        return this._properties.ToArray();
      }
    }

    /// <summary>
    /// OnImportsSatisfied invoke default handler for configuration section.
    /// Configuration section handler is replaced by MEF resolved instance.
    /// </summary>
    public void OnImportsSatisfied()
    {
      try
      {
        // A helper imported through MEF takes precedence; the built-in helper is used only when
        // none was imported.
        if (this._configurationSectionHelper == null)
        {
          logger.Info("There is no MEF import to handle properties persitence => default implementation will be used.");
          this._configurationSectionHelper = new DefaultPluginPropertiesConfigurationSectionHelper();
        }

        // The settings are loaded once all imports are filled in, so every imported plugin takes
        // part. A failure is logged and rethrown, so the composition fails.
        this.Load();
      }
      catch (Exception exc)
      {
        logger.ErrorException(null, exc);
        throw;
      }
    }

    public static System.Type GetType(string typeName)
    {

      // Resolves assemblies only among those already loaded in the AppDomain, matching on the full
      // name. It loads no new file, so a plugin that is not loaded yet cannot be resolved.
      Func<AssemblyName, Assembly> assemblyResolver = (name) =>
        {
          var assemblyName = name.FullName;
          return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == assemblyName);
        };

      // Returns null instead of throwing when the type is unknown; callers must treat null as a
      // type that was not found.
      Type retVal = System.Type.GetType(typeName, assemblyResolver, null);

      if (retVal != null)
      {
        return retVal;
      }

      logger.Warn(string.Format("Could not load the Type '{0}'", typeName));
      return null;
    }

    /// <summary>
    /// Stores plugin properties to default configuration store
    /// </summary>
    public virtual void Save()
    {
      this.Save(this._configurationSectionHelper);
    }

    /// <summary>
    /// Stores plugin properties into configuration section
    /// </summary>
    /// <param name="writer">Plugin properties configuration section writer</param>
    public virtual void Save(IConfigurationSectionWriter writer)
    {
      writer.ThrowIfNull(() => writer);

      writer.Write(this.Serialize());
    }
    
    /// <summary>
    /// Stores plugin properties into standalone file.
    /// </summary>
    /// <param name="fileName">File path</param>
    public virtual void Save(string fileName)
    {
      this.Serialize().WriteToFile(fileName);
    }

    /// <summary>
    /// Loads plugin properties from default configuration store
    /// If configuration is not found default config will be created and loaded,
    /// If configuration store is not compatible default config will be created with warn log
    /// </summary>
    public virtual void Load()
    {
      this.Load(this._configurationSectionHelper);
    }

    public virtual void Load(IConfigurationSectionReader reader)
    {
      reader.ThrowIfNull(() => reader);
      this.Deserialize(reader.Read());
    }

    /// <summary>
    /// Loads plugin properties from file
    /// </summary>
    /// <param name="fileName">File path</param>
    public virtual void Load(string fileName)
    {
      fileName.ThrowIfNull(() => fileName);

      // A missing file is silently ignored: the current settings stay as they are and no reset is
      // done.
      if (File.Exists(fileName))
      {
        using (FileStream file = new FileStream(fileName, FileMode.Open))
        {
          // Bytes are decoded with the system's default code page. This matches WriteToFile only
          // if that call writes with the same encoding.
          string serial = Encoding.Default.GetString(file.ReadAllBytes());
          this.Deserialize(serial);
        }
      }
    }

    /// <summary>
    /// Serialize plugin properties manager settings into XML.
    /// </summary>
    /// <returns>XML is returned as string objects</returns>
    protected string Serialize()
    {
      List<Property> properties = new List<Property>();
      // Each entry stores the plugin's concrete assembly-qualified type name next to its XML, so
      // Deserialize can match the entry back to the plugin of the same type.
      foreach (IPluginProperties pp in this._properties)
      {
        properties.Add(new Property()
        {
          TypeName = pp.GetType().AssemblyQualifiedName,
          Data = pp.SeralizeObjectToXML<IPluginProperties>()
        });
      }
      return properties.SeralizeObjectToXML();
    }

    /// <summary>
    /// Deserialize plugin properties manager settings from XML.
    /// </summary>
    /// <param name="data">XML - Plugin properties</param>
    protected void Deserialize(string data)
    {
      List<Property> properties = null;

      if (string.IsNullOrEmpty(data))
      {
        logger.Info("Serialized data are empty (probably there is no persisted configuration)");
      }
      else
      {
        properties = ObjectUtils.DeserializeXML<List<Property>>(data);
        if (properties == null)
        {
          logger.Warn("Configuration deserialization returns NULL");
        }
      }

      // With no usable stored data, each plugin is reset through the parameterless Update.
      if (properties == null)
      {
        foreach (IPluginProperties pp in this._properties)
        {
          pp.Update();
        }
      }
      else
      {
        // General properties should be deserialized first (to set global Language)
        int generalPropertiesIndex = this._properties.FindIndex(p => string.Equals(p.GetType().ToString(), "WELNEVEL.NAVIS.Commons.GeneralProperties", StringComparison.OrdinalIgnoreCase));

        if (generalPropertiesIndex >= 0)
        {
          IPluginProperties generalProperties = this._properties[generalPropertiesIndex];
          
          // Remove before inserting: after Insert(0) every later index shifts by one, so the found
          // index would be stale. This reorders the imported list itself, so later Serialize and
          // PluginProperties calls see the new order.
          this._properties.RemoveAt(generalPropertiesIndex);
          this._properties.Insert(0, generalProperties);
        }

        foreach (IPluginProperties pp in this._properties)
        {
          bool matched = false;

          foreach (Property property in properties)
          {
            // The type is resolved from the stored assembly-qualified name; a name that cannot be
            // resolved returns null, which equals no plugin type and so is skipped.
            Type type = GetType(property.TypeName);
            if (pp.GetType().Equals(type))
            {
              // When several entries share one type, only the first one applies, because the loop
              // breaks after a match.
              pp.Update(ObjectUtils.DeserializeXML(type, property.Data) as IPluginProperties);
              matched = true;
              break;
            }
          }

          // A plugin whose type has no stored entry gets the parameterless Update, the same as
          // when nothing was stored.
          if (!matched)
          {
            pp.Update();
          }
        }
      }
    }

    public class Property
    {
      public string TypeName { get; set; }
      public string Data { get; set; }
    }

    private class DefaultPluginPropertiesConfigurationSectionHelper : IPluginPropertiesConfigurationSectionHelper, IConfigurationSectionReader, IConfigurationSectionWriter
    {
      private const string SECTION_NAME = "DefaultPluginPropertiesConfigurationSection";

      public string Read()
      {
        System.Configuration.Configuration config = this.GetConfig();

        PluginPropertiesManagerSection section;
        // A section that is missing, or present with another section type, is replaced by an empty
        // default. Its Options is the empty string, which Deserialize treats as no stored data.
        if ((section = config.Sections[SECTION_NAME] as PluginPropertiesManagerSection) == null)
        {
          if (config.Sections[SECTION_NAME] == null)
          {
            logger.Warn("Configuration was not found: " + SECTION_NAME);
          }
          else
          {
            logger.Warn("Configuration is not compatible: " + SECTION_NAME);
          }

          section = new PluginPropertiesManagerSection();

          // Setting MachineToLocalUser lets the section be defined in per-user configuration
          // files, which is where GetConfig opens it.
          section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;

          // A section of another type holds the name until Write replaces it, so the default is
          // added only where the name is free.
          if (config.Sections[SECTION_NAME] == null)
          {
            config.Sections.Add(SECTION_NAME, section);

            logger.Info("Default configuration has been added: " + SECTION_NAME);
          }
        }

        return section.Options;
      }

      public void Write(string data)
      {
        var config = this.GetConfig();

        // The section is removed and added again instead of being edited in place, so a stored
        // section of an incompatible type is replaced.
        if (config.Sections[SECTION_NAME] != null)
        {
          config.Sections.Remove(SECTION_NAME);
        }

        PluginPropertiesManagerSection section = new PluginPropertiesManagerSection()
        {
          Options = data
        };

        section.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
        config.Sections.Add(SECTION_NAME, section);

        config.Save();
      }

      protected System.Configuration.Configuration GetConfig()
      {
        // Opens the merged per-user configuration (machine, exe, roaming and local user). Save
        // therefore writes to the per-user file.
        return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
      }

      private class PluginPropertiesManagerSection : ConfigurationSection
      {
        [ConfigurationProperty("options", DefaultValue = "", IsRequired = false)]
        public string Options
        {
          get
          {
            return (string)base["options"];
          }
          set
          {
            base["options"] = value;
          }
        }
      }
    }
  }
}
