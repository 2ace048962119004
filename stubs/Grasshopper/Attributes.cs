// Stand-in for Grasshopper's canvas attributes (Grasshopper.Kernel.Attributes) and canvas types
// (Grasshopper.GUI.Canvas): the layout of an object's body and parameter rows, in canvas units.
using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        void ExpireLayout();
    }

    public class GH_Attributes : IGH_Attributes
    {
        public RectangleF Bounds { get; set; } = new(0, 0, 50, 20);
        public PointF Pivot { get; set; }

        /// <summary>The canvas lays the object out again on its next redraw; here that is at once.</summary>
        public virtual void ExpireLayout() => Layout();

        protected virtual void Layout() { }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A component body with its input rows on the left and output rows on the right.</summary>
    public class GH_ComponentAttributes : GH_Attributes
    {
        private const float Row = 20f;
        protected RectangleF m_innerBounds;

        public GH_ComponentAttributes(GH_Component owner) => Owner = owner;

        public GH_Component Owner { get; }

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            m_innerBounds = new RectangleF(Pivot.X - 12, Pivot.Y - rows * Row / 2, 24, rows * Row);
            LayoutRows(Owner.Params.Input, m_innerBounds.Left - 50, m_innerBounds.Height / Math.Max(1, Owner.Params.Input.Count));
            LayoutRows(Owner.Params.Output, m_innerBounds.Right, m_innerBounds.Height / Math.Max(1, Owner.Params.Output.Count));
            Bounds = RectangleF.Union(new RectangleF(m_innerBounds.Left - 50, m_innerBounds.Top, 50, 0),
                new RectangleF(m_innerBounds.Right, m_innerBounds.Top, 50, m_innerBounds.Height));
        }

        private void LayoutRows(List<IGH_Param> parameters, float x, float height)
        {
            for (int i = 0; i < parameters.Count; i++)
            {
                float top = m_innerBounds.Top + i * height;
                parameters[i].Attributes.Bounds = new RectangleF(x, top, 50, height);
                parameters[i].Attributes.Pivot = new PointF(x + 25, top + height / 2);
            }
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Objects)
                graphics.DrawRectangle(Pens.Black, m_innerBounds.X, m_innerBounds.Y, m_innerBounds.Width, m_innerBounds.Height);
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Wires, Objects }

    /// <summary>The drawing surface of the definition.</summary>
    public class GH_Canvas
    {
    }
}
