// Stand-in for RhinoCommon (Rhino's API), which no registry serves. RhinoApp writes to the console;
// Rhino.UI holds the Eto platform that Rhino supplies in real life. There is no renderer: a
// WebView loads no page, and each line of standard input is the page's next navigation
// (a line that is not a URL closes the dialog).
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }
}

namespace Rhino.UI
{
    /// <summary>Eto platform with one handler kind for the Application, Dialog and WebView widgets.</summary>
    public class EtoPlatform : Platform
    {
        public EtoPlatform()
        {
            foreach (var type in new[] { typeof(Application.IHandler), typeof(Dialog.IHandler), typeof(WebView.IHandler) })
            {
                var create = typeof(DispatchProxy).GetMethod("Create").MakeGenericMethod(type, typeof(EtoHandler));
                Add(type, () => create.Invoke(null, null));
            }
        }

        public override string ID => "Rhino";
    }

    /// <summary>Stores properties and plays the few calls that have an effect without a screen.</summary>
    public class EtoHandler : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private bool _closed;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (name == "set_Url")
            {
                // A browser raises DocumentLoading on each navigation; a cancelled one keeps the page.
                var view = (WebView)_values["Widget"];
                var e = new WebViewLoadingEventArgs((Uri)args[0], true);
                ((WebView.ICallback)((ICallbackSource)view).Callback).OnDocumentLoading(view, e);
                if (!e.Cancel) _values["Url"] = args[0];
            }
            else if (name.StartsWith("set_")) _values[name.Substring(4)] = args[0];
            else if (name.StartsWith("get_") && _values.TryGetValue(name.Substring(4), out object value)) return value;
            else if (name == "Invoke" || name == "AsyncInvoke") ((Action)args[0])();
            else if (name == "Close") _closed = true;
            else if (name == "ShowModal") ShowModal();
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }

        private void ShowModal()
        {
            var view = (WebView)_values["Content"];
            Console.WriteLine(_values["Title"]);
            Console.WriteLine(view.Url.AbsoluteUri);
            _closed = false;
            // A line that is not a URL closes the dialog, as its close box does.
            while (!_closed && Uri.TryCreate(Console.ReadLine(), UriKind.Absolute, out Uri next)) view.Url = next;
        }
    }
}
