/*
 * A hidden Grasshopper component with no inputs carries a serialized definition as XML. Once it is
 * placed on a canvas, it expands that definition into real objects and then deletes itself. The
 * XML travels in the component's own archive data: Write stores it under one key, and Read
 * restores it before base.Read runs. When the component is added to a document with non-empty XML,
 * AddedToDocument schedules UnpackCallback rather than unpacking inline. The callback deserializes
 * the XML into a scratch document, gives its objects new IDs and shifts them so their smallest
 * pivot X and Y land on this component's pivot. It then moves them, selected, into the target
 * document and removes this component whatever the outcome.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using GH_IO.Serialization;

namespace PribeVia
{
    public class SnippetPasterComponent : GH_Component
    {
        public SnippetPasterComponent()
            : base("SnippetPaster", "Paster", "Invisible component that unpacks a snippet.", "Zalbetro", "Share")
        {
        }

        /// <summary>
        /// Holds the serialized definition. Null or empty means there is nothing to unpack, and
        /// Write then omits the key entirely.
        /// </summary>
        public string SnippetXml { get; set; }

        /// <summary>
        /// With no parameters and an empty SolveInstance, the component computes nothing and only
        /// carries SnippetXml.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }

        public override Guid ComponentGuid
        {
            get { return new Guid("11111111-2222-3333-4444-555555555555"); }
        }

        public override GH_Exposure Exposure
        {
            // Hidden exposure keeps the component out of the ribbon tabs.
            get { return GH_Exposure.hidden; }
        }

        /// <summary>
        /// Base data is written first. The extra string is added only when it is non-empty, so a
        /// component without XML reads back with the key missing, and Read logs that case.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            bool result = base.Write(writer);
            if (!string.IsNullOrEmpty(SnippetXml))
            {
                writer.SetString("SnippetXml", SnippetXml);
            }
            return result;
        }

        /// <summary>
        /// SnippetXml is read before base.Read, and base.Read's result is what this returns, so a
        /// missing key does not make Read fail.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("SnippetXml"))
            {
                SnippetXml = reader.GetString("SnippetXml");
                RhinoApp.WriteLine($"Zalbetro Debug: SnippetPasterComponent Read from GHUser. Xml Length: {SnippetXml?.Length ?? 0}");
            }
            else
            {
                RhinoApp.WriteLine("Zalbetro Debug: SnippetPasterComponent Read called, but no SnippetXml found.");
            }
            return base.Read(reader);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            RhinoApp.WriteLine("Zalbetro Debug: SnippetPasterComponent added to document.");
            // Empty XML ends here, so a component created without data stays on the canvas and is
            // never removed, because removal happens only in the callback.
            if (string.IsNullOrEmpty(SnippetXml))
            {
                RhinoApp.WriteLine("Zalbetro Debug: SnippetXml is empty, skipping unpack.");
                return;
            }

            RhinoApp.WriteLine("Zalbetro Debug: Scheduling async unpack...");
            // Schedule executing the unpack logic on the next solution cycle
            // so that the document drag-and-drop handler has finished completely.
            document.ScheduleSolution(5, UnpackCallback);
        }

        /// <summary>
        /// Runs as the scheduled solution callback. Deserialization or extraction failures and
        /// exceptions are only logged; the finally block still removes this component in every
        /// case.
        /// </summary>
        private void UnpackCallback(GH_Document document)
        {
            RhinoApp.WriteLine("Zalbetro Debug: Async unpack executing...");
            try
            {
                var archive = new GH_Archive();
                if (archive.Deserialize_Xml(SnippetXml))
                {
                    var tempDoc = new GH_Document();
                    if (archive.ExtractObject(tempDoc, "Definition"))
                    {
                        // Assign new GUIDs to prevent collisions
                        tempDoc.MutateAllIds();

                        // Calculate bounding box of unpacked objects
                        float minX = float.MaxValue, minY = float.MaxValue;

                        foreach (var obj in tempDoc.Objects)
                        {
                            if (obj.Attributes.Pivot.X < minX) minX = obj.Attributes.Pivot.X;
                            if (obj.Attributes.Pivot.Y < minY) minY = obj.Attributes.Pivot.Y;
                        }

                        // Calculate offset to drop it with top-left corner at this component's position
                        var offsetX = this.Attributes.Pivot.X - minX;
                        // Example: pivots (120,40) and (80,90) give minX 80 and minY 40. With this
                        // component at (300,200) the offset is (220,160), so the objects land at
                        // (340,200) and (300,250).
                        var offsetY = this.Attributes.Pivot.Y - minY;

                        // Move objects into target document
                        foreach (var obj in tempDoc.Objects)
                        {
                            obj.Attributes.Pivot = new System.Drawing.PointF(
                                obj.Attributes.Pivot.X + offsetX,
                                obj.Attributes.Pivot.Y + offsetY
                            );
                            // Expiring the layout after moving the pivot makes the attributes
                            // recompute their bounds from the new position.
                            obj.Attributes.ExpireLayout();
                            // Each unpacked object arrives selected, so the pasted group can be
                            // moved as one right after the drop.
                            obj.Attributes.Selected = true;

                            document.AddObject(obj, false, int.MaxValue);
                        }
                        RhinoApp.WriteLine("Zalbetro Debug: Snippet unpacked and added to document successfully!");
                    }
                    else
                    {
                        RhinoApp.WriteLine("Zalbetro Debug: Failed to extract Definition from archive.");
                    }
                }
                else
                {
                    RhinoApp.WriteLine("Zalbetro Debug: Failed to deserialize SnippetXml.");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Zalbetro Debug: Exception during paste: {ex.Message}");
            }
            finally
            {
                RhinoApp.WriteLine("Zalbetro Debug: Removing Paster component from document...");
                // The carrier component is removed in finally so it disappears even after an
                // exception, and another solution is then scheduled.
                document.RemoveObject(this, false);
                document.ScheduleSolution(1);
            }
        }
    }
}
