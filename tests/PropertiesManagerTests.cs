/*
 * Tests the settings manager. Each test composes containers from the IPluginProperties types it
 * names plus PluginPropertiesManager, and optionally a Section exported as the configuration
 * helper. The tests expect composition itself to load settings: from the helper's data when one is
 * exported, otherwise from the per-user default store, which starts empty and so resets each part
 * through Update(). TextProperties records every Update in a static list so tests can check which
 * types were updated and in what order; its subclasses exist only to be distinct types.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;

using WELNEVEL.Framework.Rawe;
using WELNEVEL.Framework.Rawe.Core;
using Xunit;

namespace PluginFramework.Tests
{
    [Export(typeof(IPluginProperties))]
    public class TextProperties : IPluginProperties
    {
        /// <summary>
        /// Static and shared by every test, so the constructor clears it.
        /// </summary>
        public static readonly List<string> Updated = new List<string>();

        /// <summary>
        /// "unset" tells a part that was never updated apart from one reset to "default".
        /// </summary>
        public string Text { get; set; } = "unset";

        public void Update()
        {
            Text = "default";
            Updated.Add(GetType().Name);
        }

        public void Update(IPluginProperties properties)
        {
            Text = ((TextProperties)properties).Text;
            Updated.Add(GetType().Name);
        }
    }

    [Export(typeof(IPluginProperties))]
    public class OtherProperties : TextProperties
    {
    }

    public class Section : IPluginPropertiesConfigurationSectionHelper
    {
        /// <summary>
        /// Holds what the manager last wrote, which Read then returns; null before any write.
        /// </summary>
        public string Data;

        public string Read() => Data;

        public void Write(string data) => Data = data;
    }

    public class PropertiesManagerTests : IDisposable
    {
        private readonly List<CompositionContainer> containers = new List<CompositionContainer>();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public PropertiesManagerTests()
        {
            // The default per-user store lives under XDG_DATA_HOME on Mono: a fresh one for each test.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            TextProperties.Updated.Clear();
        }

        public void Dispose()
        {
            containers.ForEach(c => c.Dispose());
            // Also removes any user.config the tests wrote under the folder.
            Directory.Delete(folder, true);
        }

        private IPluginPropertiesManager Compose(Section helper, params Type[] settings)
        {
            CompositionContainer container = new CompositionContainer(new TypeCatalog(settings.Concat(new[] { typeof(PluginPropertiesManager) })));
            containers.Add(container);
            // The helper is added before the manager is resolved, so it is there when the manager
            // is composed.
            if (helper != null) container.ComposeExportedValue<IPluginPropertiesConfigurationSectionHelper>(helper);
            return container.GetExportedValue<IPluginPropertiesManager>();
        }

        /// <summary>
        /// Single() throws unless exactly one settings part was composed.
        /// </summary>
        private static string Text(IPluginPropertiesManager manager) => ((TextProperties)manager.PluginProperties.Single()).Text;

        private string Stored(params Type[] types)
        {
            // The empty Section keeps composition from reading the default store; "stored i" then
            // goes to the i-th part, and the data is saved into a separate section.
            IPluginPropertiesManager manager = Compose(new Section(), types);
            for (int i = 0; i < types.Length; i++) ((TextProperties)manager.PluginProperties[i]).Text = "stored " + i;
            Section section = new Section();
            manager.Save(section);
            return section.Data;
        }

        [Fact]
        public void CompositionLoadsFromTheImportedHelperElseResetsFromTheEmptyDefaultStore()
        {
            // No helper is exported and the default store is empty, so the part is reset.
            Assert.Equal("default", Text(Compose(null, typeof(TextProperties))));
            Assert.Equal("stored 0", Text(Compose(new Section { Data = Stored(typeof(TextProperties)) }, typeof(TextProperties))));
        }

        [Fact]
        public void SaveAndLoadTheDefaultStore()
        {
            IPluginPropertiesManager manager = Compose(null, typeof(TextProperties));
            ((TextProperties)manager.PluginProperties[0]).Text = "saved";
            // Save() with no argument writes the default store, and the next container loads from
            // it.
            manager.Save();

            Assert.Equal("saved", Text(Compose(null, typeof(TextProperties))));

            // A stored section of the same name and another type gives the defaults.
            File.WriteAllText(Directory.GetFiles(folder, "user.config", SearchOption.AllDirectories).Single(),
                "<configuration><configSections><section name=\"DefaultPluginPropertiesConfigurationSection\" allowExeDefinition=\"MachineToLocalUser\" type=\"System.Configuration.AppSettingsSection, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />"
                + "</configSections><DefaultPluginPropertiesConfigurationSection /></configuration>");
            Assert.Equal("default", Text(Compose(null, typeof(TextProperties))));
        }

        [Fact]
        public void SaveAndLoadAFile()
        {
            string file = Path.Combine(folder, "settings.xml");
            IPluginPropertiesManager manager = Compose(null, typeof(TextProperties));
            ((TextProperties)manager.PluginProperties[0]).Text = "filed ž";
            // The round trip must keep the non-ASCII character.
            manager.Save(file);

            IPluginPropertiesManager loaded = Compose(null, typeof(TextProperties));
            loaded.Load(file);
            Assert.Equal("filed ž", Text(loaded));

            ((TextProperties)loaded.PluginProperties[0]).Text = "kept";
            // A missing file leaves the current values alone, unlike empty data, which resets
            // them.
            loaded.Load(Path.Combine(folder, "missing.xml"));
            Assert.Equal("kept", Text(loaded));
        }

        [Fact]
        public void SaveAndLoadThroughCallersWriterAndReader()
        {
            IPluginPropertiesManager manager = Compose(null, typeof(TextProperties));
            ((TextProperties)manager.PluginProperties[0]).Text = "written";
            Section section = new Section();
            manager.Save(section);
            ((TextProperties)manager.PluginProperties[0]).Text = "changed";
            manager.Load(section);

            Assert.Equal("written", Text(manager));
            // The expected ParamName values tie the null checks to the argument names writer and
            // reader.
            Assert.Equal("writer", Assert.Throws<ArgumentNullException>(() => manager.Save((IConfigurationSectionWriter)null)).ParamName);
            Assert.Equal("reader", Assert.Throws<ArgumentNullException>(() => manager.Load((IConfigurationSectionReader)null)).ParamName);
        }

        [Fact]
        public void EntriesOfUnknownOrUnimportedTypesAreSkippedAndTheFirstOfATypeApplies()
        {
            // "both" holds TextProperties → "stored 0" and OtherProperties → "stored 1".
            // "unresolvable" renames the second entry's type to one that is not loaded. "twice"
            // turns the second entry into a second TextProperties entry.
            string both = Stored(typeof(TextProperties), typeof(OtherProperties));
            string unresolvable = both.Replace(typeof(OtherProperties).FullName, "Nowhere.Properties");
            string twice = both.Replace(nameof(OtherProperties), nameof(TextProperties));
            // Only OtherProperties is composed, and its entry cannot be resolved, so the part is
            // reset.
            IPluginPropertiesManager manager = Compose(new Section { Data = unresolvable }, typeof(OtherProperties));
            Assert.Equal("default", Text(manager));

            // The OtherProperties entry is skipped because that type is not in this container.
            manager = Compose(new Section { Data = both }, typeof(TextProperties));
            Assert.Equal("stored 0", Text(manager));

            ((TextProperties)manager.PluginProperties[0]).Text = "changed";
            // With two TextProperties entries, the first one ("stored 0") wins over "stored 1".
            manager.Load(new Section { Data = twice });
            Assert.Equal("stored 0", Text(manager));
        }

        [Fact]
        public void GeneralPropertiesAreLoadedFirst()
        {
            string stored = Stored(typeof(TextProperties), typeof(WELNEVEL.NAVIS.Commons.GeneralProperties));
            // Stored's own compositions already updated both types, so the list is cleared before
            // the composition under test.
            TextProperties.Updated.Clear();

            Compose(new Section { Data = stored }, typeof(TextProperties), typeof(WELNEVEL.NAVIS.Commons.GeneralProperties));
            // GeneralProperties is updated first even though it was stored second.
            Assert.Equal(new[] { "GeneralProperties", "TextProperties" }, TextProperties.Updated);
        }

        [Fact]
        public void EmptyOrUnreadableDataResetsEveryPlugin()
        {
            IPluginPropertiesManager manager = Compose(new Section { Data = Stored(typeof(TextProperties)) }, typeof(TextProperties));
            // Both empty and malformed data reset the part to "default".
            foreach (string data in new[] { "", "<not a list" })
            {
                ((TextProperties)manager.PluginProperties[0]).Text = "changed";
                manager.Load(new Section { Data = data });
                Assert.Equal("default", Text(manager));
            }
        }

        [Fact]
        public void GetTypeResolvesLoadedTypesOnly()
        {
            // Only a loaded type resolves; the unknown assembly's name gives null rather than an
            // exception.
            Assert.Equal(typeof(TextProperties), PluginPropertiesManager.GetType(typeof(TextProperties).AssemblyQualifiedName));
            Assert.Null(PluginPropertiesManager.GetType("Nowhere.Properties, Nowhere"));
        }
    }
}

namespace WELNEVEL.NAVIS.Commons
{
    /// <summary>
    /// Declared in its own namespace because the loading-order test needs this exact namespace and
    /// name.
    /// </summary>
    [Export(typeof(WELNEVEL.Framework.Rawe.Core.IPluginProperties))]
    public class GeneralProperties : PluginFramework.Tests.TextProperties
    {
    }
}
