/*
 * Dialog for choosing home or corporate use of a SKU: the constructor preselects a button from the
 * SKU's deployment bits, and Sku later joins the type bits with the user's choice.
 */
using System;
using System.Windows.Forms;

namespace BlobInstallMgr
{
    // Asks the user whether the SKU being installed is deployed at home or at work.
    public class GetDeploymentType : Form
    {
        private SKU sku;
        private Label promptLabel;
        private RadioButton homeRadioButton;
        private RadioButton corpRadioButton;
        private Button okButton;
        private Button cancelButton;

        public GetDeploymentType(SKU sku)
        {
            InitializeComponent();

            this.sku = sku;
            corpRadioButton.Checked = ((sku & SKU.EditionMask) == SKU.SKUTYPE_CORP);
            homeRadioButton.Checked = !corpRadioButton.Checked;
        }

        public String Prompt
        {
            get { return promptLabel.Text; }
            set { promptLabel.Text = value; }
        }

        // The SKU's type with the deployment chosen.
        public SKU Sku
        {
            // Only the low three type bits are kept, so any other flag is dropped: 0x54 with Home
            // checked gives 0x04 | 0x08 = 0x0C.
            get { return (sku & SKU.SKUMask) | (homeRadioButton.Checked ? SKU.Home : SKU.SKUTYPE_CORP); }
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.promptLabel = new System.Windows.Forms.Label();
            this.homeRadioButton = new System.Windows.Forms.RadioButton();
            this.corpRadioButton = new System.Windows.Forms.RadioButton();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // promptLabel
            // 
            this.promptLabel.Location = new System.Drawing.Point(12, 12);
            this.promptLabel.Name = "promptLabel";
            this.promptLabel.Size = new System.Drawing.Size(360, 32);
            this.promptLabel.TabIndex = 4;
            this.promptLabel.Text = "Where will you use Blob?";
            // 
            // homeRadioButton
            // 
            this.homeRadioButton.AutoSize = true;
            this.homeRadioButton.Location = new System.Drawing.Point(24, 50);
            this.homeRadioButton.Name = "homeRadioButton";
            this.homeRadioButton.Size = new System.Drawing.Size(250, 17);
            this.homeRadioButton.TabIndex = 0;
            this.homeRadioButton.TabStop = true;
            this.homeRadioButton.Text = "&Home: on my own computers, for personal use";
            this.homeRadioButton.UseVisualStyleBackColor = true;
            // 
            // corpRadioButton
            // 
            this.corpRadioButton.AutoSize = true;
            this.corpRadioButton.Location = new System.Drawing.Point(24, 75);
            this.corpRadioButton.Name = "corpRadioButton";
            this.corpRadioButton.Size = new System.Drawing.Size(250, 17);
            this.corpRadioButton.TabIndex = 1;
            this.corpRadioButton.TabStop = true;
            this.corpRadioButton.Text = "&Corporate: at work, in a business or an organization";
            this.corpRadioButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(216, 108);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(297, 108);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "C&ancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // GetDeploymentType
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(384, 143);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.corpRadioButton);
            this.Controls.Add(this.homeRadioButton);
            this.Controls.Add(this.promptLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GetDeploymentType";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Blob Deployment Type";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
