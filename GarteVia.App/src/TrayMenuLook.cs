/*
 * Builds dark-styled WinForms context menus and turns a tree of CrosshairTrayItem nodes into
 * matching ToolStrip items. NewMenu creates the top-level strip, and Build walks the item tree
 * recursively, passing the same run delegate down to every level. Submenus get the same colours
 * and their own Renderer. The Renderer draws text, arrows and the check tick itself, while the
 * Colours table feeds the palette to the base professional renderer for backgrounds, borders,
 * separators and hover highlights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using GarteVia.Presentation.Pages;

namespace GarteVia.App
{
    public static class TrayMenuLook
    {
        // #16151F / #2E2B3D / hover #3B2A6B / text #F4F3F8
        private static readonly Color Back = Color.FromArgb(0x16, 0x15, 0x1F);
        private static readonly Color Line = Color.FromArgb(0x2E, 0x2B, 0x3D);
        private static readonly Color Hover = Color.FromArgb(0x3B, 0x2A, 0x6B);
        private static readonly Color Text = Color.FromArgb(0xF4, 0xF3, 0xF8);
        /// <summary>
        /// Used only for the text of disabled items.
        /// </summary>
        private static readonly Color Muted = Color.FromArgb(0x9C, 0x98, 0xB0);

        public static ContextMenuStrip NewMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = new Renderer();
            menu.BackColor = Back;
            menu.ForeColor = Text;
            // The check margin is kept and the image margin hidden, so checked items show the tick
            // that Renderer draws without an empty icon column beside it.
            menu.ShowCheckMargin = true;
            menu.ShowImageMargin = false;
            return menu;
        }

        // turn the presentation-layer item tree into native ToolStrip items
        public static ToolStripItem Build(CrosshairTrayItem item, Action<Action> run)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentNullException.ThrowIfNull(run);

            if (item.IsSeparator)
            {
                return new ToolStripSeparator();
            }

            Action? action = item.Run;
            // A click hands the item's action to run instead of calling it directly. Items whose
            // Run is null get no Click handler at all.
            ToolStripMenuItem native = Item(item.Text, action == null ? null : () => run(action));
            native.Checked = item.Checked;
            native.Enabled = item.Enabled;

            IReadOnlyList<CrosshairTrayItem>? children = item.Items;

            if (children != null)
            {
                // Each child is built with the same run delegate, so a nested item behaves like a
                // top-level one.
                native.DropDownItems.AddRange(children.Select(i => Build(i, run)).ToArray());

                // Applies the same margins, colours and renderer as NewMenu, so nested menus look
                // like the top-level one.
                if (native.DropDown is ToolStripDropDownMenu sub)
                {
                    sub.ShowCheckMargin = true;
                    sub.ShowImageMargin = false;
                    sub.BackColor = Back;
                    sub.ForeColor = Text;
                    sub.Renderer = new Renderer();
                }
            }

            return native;
        }

        public static ToolStripMenuItem Item(string text, Action? run)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.ForeColor = Text;

            if (run != null)
            {
                // Sender and event args are discarded; run takes no arguments.
                item.Click += (_, _) => run();
            }

            return item;
        }

        private sealed class Renderer : ToolStripProfessionalRenderer
        {
            public Renderer()
                : base(new Colours())
            {
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Disabled items are drawn in the muted colour instead of the normal text colour.
                e.TextColor = e.Item.Enabled ? Text : Muted;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
            {
                e.ArrowColor = Text;
                base.OnRenderArrow(e);
            }

            /// <summary>
            /// Replaces the base check drawing entirely, because base is never called. For a 16x16
            /// rectangle at (0,0), the tick goes through (3.2, 8.32), (6.72, 11.84) and (12.8,
            /// 4.48).
            /// </summary>
            protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            {
                // draw a plain tick in the text colour
                Rectangle r = e.ImageRectangle;

                using (Pen pen = new Pen(Text, 2f))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.DrawLines(pen, [
                        new PointF(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.52f),
                        new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.74f),
                        new PointF(r.Left + r.Width * 0.8f, r.Top + r.Height * 0.28f)]);
                }
            }
        }

        /// <summary>
        /// Image margins, separators and check backgrounds use Back so they blend in. Hover,
        /// selection and pressed states use the Hover colour.
        /// </summary>
        private sealed class Colours : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Back;
            public override Color ImageMarginGradientBegin => Back;
            public override Color ImageMarginGradientMiddle => Back;
            public override Color ImageMarginGradientEnd => Back;
            public override Color MenuBorder => Line;
            public override Color MenuItemBorder => Hover;
            public override Color MenuItemSelected => Hover;
            public override Color SeparatorDark => Line;
            public override Color SeparatorLight => Back;
            public override Color CheckBackground => Back;
            public override Color CheckSelectedBackground => Hover;
            public override Color CheckPressedBackground => Hover;
        }
    }
}
