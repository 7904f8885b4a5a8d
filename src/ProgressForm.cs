/*
 * Shows a small window, centred on screen, that holds only a progress bar. The form never sets the
 * bar's range or value, so callers drive it through the public pBar field.
 */
namespace GW7472Utility
{
    public class ProgressForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Designer-Variable to manage all Parts of the Form
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.ProgressBar pBar;

        /// <summary>
        /// Builds the Form
        /// </summary>
        public ProgressForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cleans up the form instance
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so it stays null and only the base
            // form is disposed.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required designer method
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressForm));
            this.pBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // pBar
            // 
            this.pBar.AccessibleRole = System.Windows.Forms.AccessibleRole.ProgressBar;
            this.pBar.Location = new System.Drawing.Point(12, 4);
            this.pBar.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.pBar.Name = "pBar";
            this.pBar.Size = new System.Drawing.Size(322, 27);
            this.pBar.TabIndex = 0;
            // 
            // ProgressForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(346, 39);
            this.Controls.Add(this.pBar);
            this.Font = new System.Drawing.Font("Calibri", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "ProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Reboot Progess";
            this.ResumeLayout(false);

        }
    }
}
