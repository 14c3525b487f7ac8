namespace AutoUpdatePlugin
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class frmMessageBox : Form
    {
        // Fields
        private IContainer components;
        private FlowLayoutPanel flowPanel;
        private Button btnClose;
        private Label label1;
        private Button button1;

        // Constructor
        public frmMessageBox()
        {
            this.InitializeComponent();
        }

        // Event Handlers
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Button1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        // Lifecycle
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Initialize Components
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMessageBox));
            this.label1 = new Label();
            this.btnClose = new Button();
            this.flowPanel = new FlowLayoutPanel();
            this.button1 = new Button();
            this.flowPanel.SuspendLayout();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x26, 0x11);
            this.label1.TabIndex = 0;
            this.label1.Text = "label";
            this.btnClose.AccessibleRole = AccessibleRole.PushButton;
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.CausesValidation = false;
            this.btnClose.DialogResult = DialogResult.No;
            this.btnClose.FlatStyle = FlatStyle.Popup;
            this.btnClose.Location = new Point(0xfe, 0x8d);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(0x69, 30);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "No";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.flowPanel.AutoSize = true;
            this.flowPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowPanel.Controls.Add(this.label1);
            this.flowPanel.Location = new Point(12, 40);
            this.flowPanel.Name = "flowPanel";
            this.flowPanel.Size = new Size(0x2c, 0x11);
            this.flowPanel.TabIndex = 0;
            this.button1.AccessibleRole = AccessibleRole.PushButton;
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.DialogResult = DialogResult.Yes;
            this.button1.FlatStyle = FlatStyle.Popup;
            this.button1.Location = new Point(0x76, 0x8d);
            this.button1.MaximumSize = new Size(0x69, 30);
            this.button1.MinimumSize = new Size(0x69, 30);
            this.button1.Name = "button1";
            this.button1.Size = new Size(0x69, 30);
            this.button1.TabIndex = 0;
            this.button1.Text = "Yes";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.Button1_Click);
            base.AccessibleRole = AccessibleRole.Dialog;
            base.AutoScaleDimensions = new SizeF(8f, 16f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.AutoSize = true;
            base.AutoValidate = AutoValidate.Disable;
            base.BackColor = SystemColors.Control;
            base.ClientSize = new Size(0x174, 0xb7);
            base.Controls.Add(this.button1);
            base.Controls.Add(this.btnClose);
            base.Controls.Add(this.flowPanel);
            base.ForeColor = Color.Black;
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "frmMessageBox";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Setup";
            base.TopMost = true;
            this.flowPanel.ResumeLayout(false);
            this.flowPanel.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        // Public Methods
        public void setLabelText(string text)
        {
            this.label1.Text = text;
        }

        public void setHeaderText(string text)
        {
            this.Text = text;
        }
    }
}
