/*
 * Busy indicator made of an image label docked left beside a text label. Setting Text shrinks the
 * font from size 20 by 2% per step until the text is narrower than the label minus its padding, or
 * until the size drops to 8 or below. It then swaps in the new font and disposes the old one.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Helpers.Winforms {
    class Throbber : UserControl {
        private System.Windows.Forms.Label throbber1;
        private System.Windows.Forms.Label label1;
        private System.ComponentModel.IContainer components = null;

        public Throbber() {
            this.InitializeComponent();
        }

        public override string Text {
            get {
                return  throbber1.Text;
            }
            set {
                
                float font=20;
                for(; font > 8; font *= 0.98f) {
                    using(var f = new Font(this.Font.FontFamily, font)) {
                        var sz = TextRenderer.MeasureText(value, f);
                        if(sz.Width < throbber1.Width - throbber1.Padding.Horizontal) break;
                    }
                }

                var old = throbber1.Font;
                throbber1.Font = new Font(this.Font.FontFamily, font);
                old.Dispose();
                throbber1.Text = value;
            }
        }

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.throbber1 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // throbber1
            // 
            this.throbber1.BackColor = System.Drawing.Color.White;
            this.throbber1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.throbber1.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.throbber1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.throbber1.Location = new System.Drawing.Point(94, 0);
            this.throbber1.Name = "throbber1";
            this.throbber1.Padding = new System.Windows.Forms.Padding(0, 0, 10, 0);
            this.throbber1.Size = new System.Drawing.Size(281, 88);
            this.throbber1.TabIndex = 5;
            this.throbber1.Text = "Выполняется...";
            this.throbber1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Dock = System.Windows.Forms.DockStyle.Left;
            this.label1.Image = Properties.Resources.updateprogress3;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 88);
            this.label1.TabIndex = 6;
            // 
            // Throbber
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.throbber1);
            this.Controls.Add(this.label1);
            this.Name = "Throbber";
            this.Size = new System.Drawing.Size(375, 88);
            this.ResumeLayout(false);
        }
    }
}
