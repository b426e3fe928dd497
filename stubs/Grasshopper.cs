// Stand-in for Grasshopper, Rhino's visual programming host, which no registry serves. It holds
// the editor's menu bar, one canvas document, the component server and a few built-in components;
// it draws nothing and solves no component, it only runs the callbacks scheduled for a solution.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Folders
    {
        public static string DefaultUserObjectFolder
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "UserObjects");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
        public static Form DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static event Action<GH_Canvas> CanvasCreated;

        internal static void OnCanvasCreated() => CanvasCreated?.Invoke(ActiveCanvas);
    }
}

namespace Grasshopper.Plugin
{
    public class GH_RhinoScriptInterface
    {
        /// <summary>Opens the editor with an empty canvas.</summary>
        public void ShowEditor()
        {
            // No message loop runs here, so awaits must not resume through one.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // The editor form is built but never shown, unlike the real editor window.
            var editor = new Form { Text = "Grasshopper", MainMenuStrip = new MenuStrip() };
            editor.Controls.Add(editor.MainMenuStrip);
            Instances.DocumentEditor = editor;
            Instances.ActiveCanvas = new GH_Canvas { Document = new GH_Document() };
            Instances.OnCanvasCreated();
        }
    }
}

namespace Grasshopper.Kernel
{
    public class GH_Canvas
    {
        public GH_Document Document { get; set; }
    }

    public enum GH_Exposure { hidden = -1, primary = 2 }

    public enum GH_LoadingInstruction { Proceed, Abort }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_DataAccess { }

    public class GH_Attributes
    {
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }

        /// <summary>Nothing is laid out without a canvas that draws.</summary>
        public void ExpireLayout() { }
    }

    public abstract class GH_Component
    {
        /// <summary>
        /// Only name and category are kept; nickname, description and subCategory are dropped,
        /// where the real component stores all five.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; }
        public string Category { get; }
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();
        public GH_Attributes Attributes { get; } = new GH_Attributes();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
        public virtual void AddedToDocument(GH_Document document) { }

        public class GH_InputParamManager { }
        public class GH_OutputParamManager { }
    }

    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document document);

        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();

        public List<GH_Component> Objects { get; } = new List<GH_Component>();

        public void AddObject(GH_Component obj, bool update, int index = -1)
        {
            Objects.Insert(index < 0 || index > Objects.Count ? Objects.Count : index, obj);
            obj.AddedToDocument(this);
        }

        public bool RemoveObject(GH_Component obj, bool update) => Objects.Remove(obj);

        public void MutateAllIds() => Objects.ForEach(obj => obj.InstanceGuid = Guid.NewGuid());

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>
        /// delay is ignored: the callback only waits in a list for the next NewSolution call, where
        /// Grasshopper starts the solution itself once delay milliseconds have passed.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback) => _scheduled.Add(callback);

        /// <summary>Runs what was scheduled before this solution started.</summary>
        public void NewSolution()
        {
            var due = _scheduled.ToList();
            _scheduled.Clear();
            due.ForEach(callback => callback?.Invoke(this));
        }
    }

    public class GH_ObjectProxy
    {
        public GH_Component Desc { get; set; }
        public bool Obsolete { get; set; }
        public GH_Exposure Exposure { get; set; }
    }

    public class GH_ComponentServer
    {
        internal GH_ComponentServer() => LoadAssembly(typeof(GH_ComponentServer).Assembly);

        public List<GH_ObjectProxy> ObjectProxies { get; } = new List<GH_ObjectProxy>();

        /// <summary>Loads a plug-in assembly: its priorities first, then its components.</summary>
        public void LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var type in types.Where(typeof(GH_AssemblyPriority).IsAssignableFrom))
            {
                if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) return;
            }
            foreach (var type in types.Where(typeof(GH_Component).IsAssignableFrom))
            {
                var desc = (GH_Component)Activator.CreateInstance(type);
                ObjectProxies.Add(new GH_ObjectProxy { Desc = desc, Exposure = desc.Exposure, Obsolete = type.IsDefined(typeof(ObsoleteAttribute)) });
            }
        }

        public GH_Component EmitObject(Guid id)
        {
            var proxy = ObjectProxies.FirstOrDefault(p => p.Desc.ComponentGuid == id);
            return proxy == null ? null : (GH_Component)Activator.CreateInstance(proxy.Desc.GetType());
        }

        /// <summary>Prints the ribbon: each category with its visible components.</summary>
        public static void UpdateRibbonUI()
        {
            // Prints category lines to the console instead of rebuilding the ribbon tabs, which
            // the real method does.
            Console.WriteLine("Ribbon:");
            foreach (var tab in Instances.ComponentServer.ObjectProxies.Where(p => p.Exposure != GH_Exposure.hidden).GroupBy(p => p.Desc.Category).OrderBy(g => g.Key))
            {
                Console.WriteLine($"  {tab.Key}: {string.Join(", ", tab.Select(p => p.Desc.Name))}");
            }
        }
    }

    public class GH_UserObject
    {
        private readonly string _path;

        public GH_UserObject(string path) => _path = path;

        /// <summary>A user object file is an archive whose "UserObject" chunk holds one object chunk.</summary>
        public GH_Component InstantiateObject()
        {
            var archive = new GH_Archive();
            var document = new GH_Document();
            return archive.Deserialize_Xml(File.ReadAllText(_path)) && archive.ExtractObject(document, "UserObject") ? document.Objects.FirstOrDefault() : null;
        }
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>Grasshopper's own components, a few of them, as the ribbon and snippets show them.</summary>
    public abstract class GH_BuiltInComponent : GH_Component
    {
        private readonly Guid _id;

        protected GH_BuiltInComponent(string name, string category, string id) : base(name, name, name, category, "Util") => _id = new Guid(id);

        public override Guid ComponentGuid => _id;
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }
    }

    public class Component_Addition : GH_BuiltInComponent
    {
        public Component_Addition() : base("Addition", "Maths", "a0000000-0000-0000-0000-000000000001") { }
    }

    [Obsolete]
    public class Component_AdditionOld : GH_BuiltInComponent
    {
        public Component_AdditionOld() : base("Addition (old)", "Maths", "a0000000-0000-0000-0000-000000000002") { }
    }

    public class Component_Panel : GH_BuiltInComponent
    {
        public Component_Panel() : base("Panel", "Params", "a0000000-0000-0000-0000-000000000003") { }
    }
}
