/*
 * Shows a fixed, always-on-top dialog with a caption, a message and Yes/No buttons. Callers set
 * the text through the two setters before calling ShowDialog. Each button carries a DialogResult,
 * so ShowDialog returns Yes or No depending on the click.
 */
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
        private Label lblMessage;
        private Button btnYes;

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

        /// <summary>
        /// The result comes from btnYes.DialogResult being Yes; this handler only closes the form.
        /// </summary>
        private void btnYes_Click(object sender, EventArgs e)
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
            this.lblMessage = new Label();
            this.btnClose = new Button();
            this.flowPanel = new FlowLayoutPanel();
            this.btnYes = new Button();
            this.flowPanel.SuspendLayout();
            base.SuspendLayout();
            this.lblMessage.AutoSize = true;
            this.lblMessage.Location = new Point(3, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(38, 17);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "label";
            this.btnClose.AccessibleRole = AccessibleRole.PushButton;
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.CausesValidation = false;
            this.btnClose.DialogResult = DialogResult.No;
            this.btnClose.FlatStyle = FlatStyle.Popup;
            this.btnClose.Location = new Point(254, 141);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(105, 30);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "No";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.flowPanel.AutoSize = true;
            this.flowPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flowPanel.Controls.Add(this.lblMessage);
            this.flowPanel.Location = new Point(12, 40);
            this.flowPanel.Name = "flowPanel";
            this.flowPanel.Size = new Size(44, 17);
            this.flowPanel.TabIndex = 0;
            this.btnYes.AccessibleRole = AccessibleRole.PushButton;
            this.btnYes.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnYes.DialogResult = DialogResult.Yes;
            this.btnYes.FlatStyle = FlatStyle.Popup;
            this.btnYes.Location = new Point(118, 141);
            this.btnYes.MaximumSize = new Size(105, 30);
            this.btnYes.MinimumSize = new Size(105, 30);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new Size(105, 30);
            this.btnYes.TabIndex = 0;
            this.btnYes.Text = "Yes";
            this.btnYes.UseVisualStyleBackColor = true;
            this.btnYes.Click += new EventHandler(this.btnYes_Click);
            base.AccessibleRole = AccessibleRole.Dialog;
            base.AutoScaleDimensions = new SizeF(8f, 16f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.AutoSize = true;
            base.AutoValidate = AutoValidate.Disable;
            base.BackColor = SystemColors.Control;
            base.ClientSize = new Size(372, 183);
            base.Controls.Add(this.btnYes);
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
            // The label and its flow panel both auto-size, so long text widens the panel and the
            // auto-sized form.
            this.lblMessage.Text = text;
        }

        public void setHeaderText(string text)
        {
            this.Text = text;
        }
    }
}
