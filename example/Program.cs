// The host example: plays Rhino and Grasshopper's part around the plug-in (see README).
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Plugin;

namespace PribeVia.Example
{
    public static class Program
    {
        /// <summary>
        /// Starts the host once, then runs each console line as a command until input ends or the
        /// line is exactly "quit".
        /// </summary>
        public static void Main()
        {
            Start();
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit") Execute(line);
        }

        /// <summary>Starts Rhino's Eto application, loads the plug-in as Grasshopper does and opens the editor.</summary>
        public static void Start()
        {
            new Eto.Forms.Application(new Rhino.UI.EtoPlatform());
            // Loading the assembly runs PribeViaPriority.PriorityLoad, which subscribes to
            // CanvasCreated; ShowEditor must come after it, or the canvas is created before anyone
            // listens and the PribeVia menu never appears.
            Instances.ComponentServer.LoadAssembly(typeof(PribeViaPriority).Assembly);
            new GH_RhinoScriptInterface().ShowEditor();
        }

        /// <summary>Runs one typed command: "menu &lt;item text&gt;" or "drop &lt;file.ghuser&gt; &lt;x&gt; &lt;y&gt;".</summary>
        public static void Execute(string command)
        {
            string[] words = command.Split(' ');
            if (words[0] == "menu")
            {
                // Substring(5) skips "menu " so the text may hold spaces, e.g. "menu Sync
                // Settings..." looks for "Sync Settings...". Only items one level under each top
                // menu are searched, and First throws when none matches.
                string text = command.Substring(5);
                Instances.DocumentEditor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
                    .SelectMany(menu => menu.DropDownItems.OfType<ToolStripItem>())
                    .First(item => item.Text == text).PerformClick();
            }
            else if (words[0] == "drop")
            {
                var document = Instances.ActiveCanvas.Document;
                var obj = new GH_UserObject(words[1]).InstantiateObject();
                obj.Attributes.Pivot = new System.Drawing.PointF(float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));
                document.AddObject(obj, false);
                // NewSolution runs the callbacks that AddedToDocument scheduled, so the listing
                // below shows the document after them, not the object as dropped.
                document.NewSolution();
                foreach (var item in document.Objects)
                {
                    Console.WriteLine($"{item.Name} at {item.Attributes.Pivot.X},{item.Attributes.Pivot.Y}{(item.Attributes.Selected ? " selected" : "")} {item.InstanceGuid}");
                }
            }
            else Console.WriteLine("Commands: menu <item text>, drop <file.ghuser> <x> <y>, quit");
        }
    }
}
