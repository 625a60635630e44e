/*
 * Declares the settings contracts. Each plugin exports an IPluginProperties, and a manager exposes
 * them as an array. The manager saves them to, and loads them from, a default store, a named file,
 * or a caller's writer and reader that pass all the data as one string.
 * IPluginPropertiesConfigurationSectionHelper joins reader and writer so that a single object can
 * be imported as both.
 */
namespace WELNEVEL.Framework.Rawe.Core
{
    /// <summary>
    /// A plugin's settings. Update() resets them when nothing is stored; Update(stored) takes the stored values.
    /// </summary>
    public interface IPluginProperties
    {
        void Update();

        void Update(IPluginProperties properties);
    }

    public interface IPluginPropertiesManager
    {
        IPluginProperties[] PluginProperties { get; }

        void Save();

        void Save(IConfigurationSectionWriter writer);

        void Save(string fileName);

        void Load();

        void Load(IConfigurationSectionReader reader);

        void Load(string fileName);
    }

    public interface IConfigurationSectionReader
    {
        string Read();
    }

    public interface IConfigurationSectionWriter
    {
        void Write(string data);
    }

    public interface IPluginPropertiesConfigurationSectionHelper : IConfigurationSectionReader, IConfigurationSectionWriter
    {
    }
}
