/*
 * Runs a console host that composes an event broker, a settings manager and one settings part from
 * a three-type catalog, then reads commands from standard input until input ends. Each line splits
 * into a command word and an optional argument, which is the rest of the line or null when there
 * is none. Program is both the registered handler and the sender it raises with, so "register A"
 * followed by "raise A" prints "notified A" through NotifyEvent. Any exception a command throws is
 * printed, and the loop goes on to the next line.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

using WELNEVEL.Framework.Rawe;
using WELNEVEL.Framework.Rawe.Core;

namespace PluginFramework.Example
{
    [Export(typeof(IPluginProperties))]
    public class ExampleProperties : IPluginProperties
    {
        public string Text { get; set; } = "";

        /// <summary>
        /// Called when nothing stored applies to this part, and puts the text back to empty.
        /// </summary>
        public void Update()
        {
            Text = "";
        }

        public void Update(IPluginProperties properties)
        {
            // The cast throws InvalidCastException if the stored object is not an
            // ExampleProperties.
            Text = ((ExampleProperties)properties).Text;
        }
    }

    /// <summary>
    /// The host's part: composes the broker and the settings manager, then runs one command a line
    /// from standard input.
    /// </summary>
    public class Program : IEventHandler
    {
        /// <summary>
        /// The broker may call this on a thread other than the one running Main's loop, so this
        /// output can interleave with the loop's own output.
        /// </summary>
        public void NotifyEvent(object sender, PluginEvent e)
        {
            Console.WriteLine("notified " + e.Name);
        }

        public static void Main()
        {
            Program handler = new Program();
            // The container owns the composed instances, and it disposes them when the using block
            // ends on end of input.
            using (CompositionContainer container = new CompositionContainer(new TypeCatalog(typeof(PluginEventManager), typeof(PluginPropertiesManager), typeof(ExampleProperties))))
            {
                IPluginEventManager events = container.GetExportedValue<IPluginEventManager>();
                IPluginPropertiesManager settings = container.GetExportedValue<IPluginPropertiesManager>();
                // Index 0 is this part because ExampleProperties is the only IPluginProperties
                // export in the catalog.
                ExampleProperties properties = (ExampleProperties)settings.PluginProperties[0];
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // The count of 2 keeps inner spaces: "set hello world" gives ["set", "hello
                    // world"]. An empty line gives [""] and falls through to the usage text.
                    string[] words = line.Trim().Split(new[] { ' ' }, 2);
                    string argument = words.Length > 1 ? words[1] : null;
                    try
                    {
                        switch (words[0])
                        {
                            case "register": events.RegisterEvent(handler, argument); break;
                            case "release":
                                // With no name, every registration this handler holds is dropped.
                                if (argument == null) events.ReleaseEventHandler(handler);
                                else events.ReleaseEvent(handler, argument);
                                break;
                            // "raise" with no name builds an event whose Name is null.
                            case "raise": events.RaiseEvent(handler, new PluginEvent(argument)); break;
                            case "stats":
                                // Stats is only on the concrete class, so the cast fails if the
                                // container returns another implementation.
                                APluginEventManager.EventManagerStats stats = ((PluginEventManager)events).Stats;
                                Console.WriteLine("InQueue={0}, Received=[{1}, {2}], Processed=[{3}, {4}], Notifications={5}",
                                    stats.InQueue, stats.Received, stats.ReceivedInSecond, stats.Processed, stats.ProcessedInSecond, stats.Notifications);
                                break;
                            // "set" alone clears the text rather than storing null.
                            case "set": properties.Text = argument ?? ""; break;
                            case "show": Console.WriteLine(properties.Text); break;
                            case "save":
                                // With no argument the default store is used; otherwise the
                                // argument is the file name.
                                if (argument == null) settings.Save();
                                else settings.Save(argument);
                                break;
                            case "load":
                                if (argument == null) settings.Load();
                                else settings.Load(argument);
                                break;
                            default:
                                Console.WriteLine("usage: register NAME | release [NAME] | raise NAME | stats | set TEXT | show | save [FILE] | load [FILE]");
                                break;
                        }
                    }
                    catch (Exception exc)
                    {
                        // This covers, for example, the PluginEventException the broker throws for
                        // a null name, and it keeps a single bad command from ending the host.
                        Console.WriteLine(exc.Message);
                    }
                }
            }
        }
    }
}
