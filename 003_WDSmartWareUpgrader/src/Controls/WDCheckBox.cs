/*
 * Draws a check box from bitmap resources instead of the system renderer. A private CheckBoxState
 * field follows Checked and the mouse, and OnPaint turns it into one of six images; the hover and
 * leave handlers call Invalidate so the new image gets painted. OnPaint renders the box and focus
 * rectangle into an offscreen bitmap, then draws that bitmap and the text onto the control.
 * GetPreferredSize measures the same text with the same wrapping rules to size the control, and
 * the nested designer hides the appearance properties the constructor fixes.
 */
namespace WD_SmartWare_Upgrader.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Windows.Forms.VisualStyles;
    using System.Drawing;
    using System.Collections;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using ContentAlignment = System.Drawing.ContentAlignment;

    using WD_SmartWare_Upgrader.Utilities;

    [Designer(typeof(WDCheckBox.WDCheckBoxDesigner))]
    public class WDCheckBox : CheckBox
    {
        /// <summary>
        /// Selects which box image OnPaint draws; set to the checked or unchecked variant whenever
        /// Checked changes, and to the hot or normal variant by the mouse handlers.
        /// </summary>
        private CheckBoxState state;
        /// <summary>
        /// Fetched once in the constructor; text measuring and drawing read it through the Font
        /// property.
        /// </summary>
        protected Font _font;

        /// <summary>
        /// Initializes a new instance of the <see cref="WDCheckBox"/> class.
        /// </summary>
        public WDCheckBox()
        {
            SetStyle(ControlStyles.FixedHeight, true);
            SetStyle(ControlStyles.FixedWidth, true);
            // With Opaque off the background is painted before OnPaint, so with the transparent
            // BackColor below the parent shows around the images.
            SetStyle(ControlStyles.Opaque, false);
            
            this.BackColor = Color.Transparent;
            this.ForeColor = Colors.TextColor;
            this._font = FontMgr.RetrieveFont("Text-Checkbox");

            this.Padding = new Padding(0, 0, 0, 0);
            // Top-left for box and text is the layout OnPaint handles without shifting: box at the
            // origin, text starting just right of it.
            this.CheckAlign = ContentAlignment.TopLeft;
            this.TextAlign = ContentAlignment.TopLeft;

            state = CheckBoxState.UncheckedNormal;

            if (this.Checked)
            {
                state = CheckBoxState.CheckedNormal;
            }
        }

        /// <summary>
        /// Font used instead of forecolor
        /// </summary>
        public Font Font
        {
            // This declaration hides the inherited Font instead of overriding it: reads through
            // this type return the constructor's font and assignments are discarded, while
            // base-class code still uses Control.Font.
            get
            {
                return _font;
            }
            set
            {
            }
        }

        /// <summary>
        /// Updates the size of the control if the text is changed and AutoSize is enabled
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            
            if (this.AutoSize)
            {
                this.Size = new Size(1024, 1024);
            }
        }

        /// <summary>
        /// Updates the size of the control if the font size is changed and AutoSize is enabled
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            
            if (this.AutoSize)
            {
                this.Size = new Size(1024, 1024);
            }
        }

        /// <summary>
        /// Updates the drawing state when the checked state changes
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            // Resets to the normal variant even while the pointer is over the control; the hot
            // variant comes back on the next hover or mouse-up.
            state = CheckBoxState.UncheckedNormal;

            if (this.Checked)
            {
                state = CheckBoxState.CheckedNormal;
            }
        }

        /// <summary>
        /// ContentAlignment members are distinct single bits, so ANDing with these masks tests the
        /// row or column; top and left need no mask because Near is the default.
        /// </summary>
        private static ContentAlignment anyBottom
        {
            get { return ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight; }
        }
        private static ContentAlignment anyMiddle
        {
            get { return ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight; }
        }
        private static ContentAlignment anyRight
        {
            get { return ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight; }
        }
        private static ContentAlignment anyCenter
        {
            get { return ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter; }
        }

        /// <summary>
        /// When true, NoWrap is left out, so text wraps within the width beside the box in both
        /// OnPaint and GetPreferredSize; when false it stays on one line.
        /// </summary>
        [DefaultValue(false)]
        public bool MultiLine { get; set; }

        /// <summary>
        /// OnPaint handler.
        /// </summary>
        /// <param name="e">Provides data for the <see cref="E:System.Windows.Forms.Control.Paint"/> event.</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Box and focus rectangle go into a premultiplied-alpha bitmap the size of the client
            // area so they can be faded as one image when disabled; the text is drawn later,
            // straight onto the control.
            Bitmap bm = new Bitmap(this.ClientRectangle.Width, this.ClientRectangle.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            Graphics g = Graphics.FromImage(bm);
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            g.Clear(Color.Transparent);

            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            format.FormatFlags = (this.MultiLine == true) ? StringFormatFlags.FitBlackBox : StringFormatFlags.NoWrap;

            // Example: MiddleRight sets LineAlignment Center and Alignment Far, while TopLeft
            // matches no mask and keeps Near, Near.
            if ((TextAlign & anyBottom) != 0)
                format.LineAlignment = StringAlignment.Far; 
            if ((TextAlign & anyMiddle) != 0)
                format.LineAlignment = StringAlignment.Center; 
            if ((TextAlign & anyRight) != 0)
                format.Alignment = StringAlignment.Far; 
            if ((TextAlign & anyCenter) != 0)
                format.Alignment = StringAlignment.Center; 

            // Text starts two pixels right of the box; the unchecked image's size is used for
            // placement whichever image is drawn.
            int BoxPadding = Properties.Resources.checkbox_normal_unchecked.Width + 2;

            Point Loc = new Point(0, 0);

            if ((CheckAlign & anyBottom) != 0)
            {
                Loc.Y = this.Height - Properties.Resources.checkbox_normal_unchecked.Height;
            }
            // A centred or right-aligned box sets BoxPadding to 0, so the text rectangle spans the
            // full width and can overlap the box.
            if ((CheckAlign & anyCenter) != 0)
            {
                Loc.X = (int)((float)this.Width / 2 - (float)Properties.Resources.checkbox_normal_unchecked.Width / 2);
                BoxPadding = 0;
            }
            if ((CheckAlign & anyMiddle) != 0)
            {
                // Example: Height 20 and a 14-pixel-high image give Y = 10 - 7 = 3, which the
                // offset below turns into 4.
                Loc.Y = (int)((float)this.Height / 2 - (float)Properties.Resources.checkbox_normal_unchecked.Height / 2);
            }
            if ((CheckAlign & anyRight) != 0)
            {
                Loc.X = this.Width - Properties.Resources.checkbox_normal_unchecked.Width;
                BoxPadding = 0;
            }

            Loc.Offset(0, 1);
            
            Image img = Properties.Resources.checkbox_normal_unchecked;

            // A state not listed here keeps the unchecked image chosen above.
            switch (state)
            {
               case CheckBoxState.CheckedNormal:
                   img = Properties.Resources.checkbox_normal_checked;
                   break;
               case CheckBoxState.CheckedHot:
                   img = Properties.Resources.checkbox_rollover_checked;
                    break;
               case CheckBoxState.CheckedPressed:
                    img = Properties.Resources.checkbox_pressed_checked;
                    break;
               case CheckBoxState.UncheckedNormal:
                    img = Properties.Resources.checkbox_normal_unchecked;
                    break;
               case CheckBoxState.UncheckedPressed:
                    img = Properties.Resources.checkbox_pressed_unchecked;
                    break;
               case CheckBoxState.UncheckedHot :
                    img = Properties.Resources.checkbox_rollover_unchecked;
                    break;

            }

            g.DrawImage(img, Loc);

            // Measuring uses the same width and format as drawing, so the focus rectangle matches
            // the drawn text's height.
            Rectangle TextRectangle = new Rectangle(new Point(BoxPadding, 0), new Size(this.Width - BoxPadding, this.Height));
	         SizeF stringBounds = g.MeasureString(this.Text, Font, TextRectangle.Width, format);

         	if (this.Focused)
	         {
        		// Height is the measured text height rounded up, for example 15.2 becomes 16.
        		Rectangle focusRect = new Rectangle(TextRectangle.Left, TextRectangle.Top, TextRectangle.Width, (int)Math.Ceiling(stringBounds.Height));
                 ControlPaint.DrawFocusRectangle(g, focusRect, Color.White, Color.Black);
	         }

            // Fading of disabled control
            ColorMatrix ChainMatrix = new ColorMatrix();

            // Half transparency
            if (this.Enabled == false)
            {
                // Element [3,3] of the identity matrix scales alpha, so a pixel with alpha 255 is
                // drawn at about half, roughly 127.
                ChainMatrix[3, 3] = 0.5f;
            }

	         // Use the final colour matrix equation
	         ImageAttributes ImgAttribute = new ImageAttributes();
	         ImgAttribute.SetColorMatrix(ChainMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

	         e.Graphics.DrawImage(bm, this.ClientRectangle, 0, 0, this.Width, this.Height, GraphicsUnit.Pixel, ImgAttribute);

			// Text bypasses the bitmap and its colour matrix, so disabled text is greyed by brush
			// colour rather than faded.
			if (this.Enabled)
			    using (Brush forecolor = new SolidBrush(this.ForeColor))
				    e.Graphics.DrawString(this.Text, this.Font, forecolor, TextRectangle, format);
			else
				e.Graphics.DrawString(this.Text, this.Font, Brushes.Gray, TextRectangle, format);

            ImgAttribute.Dispose();
            format.Dispose();
            g.Dispose();
            bm.Dispose();
        }
        
        /// <summary>
        /// Used to get the preferred size of the control.
        /// </summary>
        /// <param name="proposedSize"> The size to restrict the returned calculated size to.</param>
        /// <returns> The calculated size of the control.</returns>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // Four pixels of gap here against two in OnPaint, so an unclamped preferred width
            // leaves two spare pixels right of the text.
            int BoxPadding = Properties.Resources.checkbox_normal_unchecked.Width + 4;
            // The measuring width is the control width less the box, raised to MinimumSize and
            // capped by MaximumSize less the box when that is set.
            Rectangle Boundaries = new Rectangle(0, 0, Math.Min( (MaximumSize.Width > 0) ? (MaximumSize.Width - BoxPadding) : (this.Width - BoxPadding), Math.Max(this.Width - BoxPadding, MinimumSize.Width)), this.Height);

            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Near;
            format.LineAlignment = StringAlignment.Near;
            format.FormatFlags = (this.MultiLine == true) ? StringFormatFlags.FitBlackBox : StringFormatFlags.NoWrap;

            // Reading Handle creates the window handle if it does not exist yet.
            using (Graphics g = Graphics.FromHwnd(this.Handle))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                SizeF BoundedSize = g.MeasureString( this.Text, Font, Boundaries.Width, format);
                // Width is box plus text rounded up, raised to MinimumSize.Width, then capped by
                // MaximumSize.Width when nonzero; height is the larger of the truncated text
                // height and the image height plus 4. Example with a 13-pixel-wide image: text
                // 80.4 wide gives ceil(17 + 80.4) = 98, or 90 if MaximumSize.Width is 90.
                return new Size(Math.Min( (MaximumSize.Width > 0) ? MaximumSize.Width : (int)Math.Ceiling(BoxPadding  + BoundedSize.Width) , Math.Max((int)Math.Ceiling(BoxPadding + BoundedSize.Width), MinimumSize.Width)), Math.Max((int)BoundedSize.Height, (Properties.Resources.checkbox_normal_unchecked.Height + 4)));
            }

        }

        /// <summary>
        /// OnMouseHover handler.
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
            // Hot variant for the current Checked value; Invalidate repaints with the rollover
            // image.
            state = CheckBoxState.UncheckedHot;
            
            if (this.Checked)
            {
                state = CheckBoxState.CheckedHot;
            }

            this.Invalidate();
        }

        /// <summary>
        /// OnMouseUp handler.
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Reuses the hover handler, which also raises MouseHover, so after a release the box
            // shows the hot image for the current Checked value.
            OnMouseHover(e);
        }

        /// <summary>
        /// OnMouseLeave handler.
        /// </summary>
        /// <param name="e">The parameter is not used.</param>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            state = CheckBoxState.UncheckedNormal;
            
            if (this.Checked)
            {
                state = CheckBoxState.CheckedNormal;
            }

            this.Invalidate();
        }
        /// <summary>
        /// Removes unnecessary properties.
        /// </summary>
        public class WDCheckBoxDesigner : System.Windows.Forms.Design.ControlDesigner
        {
            /// <summary>
            /// Removes extra properties
            /// </summary>
            /// <param name="properties">A parameter is not used.</param>
            protected override void PreFilterProperties( System.Collections.IDictionary properties ) 
            {
                // Removing these entries hides the properties the constructor sets from the
                // designer's property grid.
                properties.Remove("Font");
                properties.Remove("BackColor");
                properties.Remove("ForeColor");
                properties.Remove("Padding");
            }
        }
    }
}
