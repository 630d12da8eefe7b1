/*
 * A small window that takes an XML file name and imports subscriptions from it. The constructor
 * fills the text box with a starting name, Browse can replace it with a chosen path, and Import
 * trims the text and checks that it is non-empty and exists on disk. Only then is the name handed
 * to a new SubscriptionsHelper's CreateSubscriptionJob.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using IONSubscriptionsHelper;

namespace ImportSubscriptions
{
    public class ImportSubscriptions : Form
    {
        private System.ComponentModel.IContainer components;

        private Button btnImport;
        private TextBox txtFileName;
        private Button btnBrowse;

        public ImportSubscriptions(string fileName)
        {
            this.InitializeComponent();

            this.txtFileName.Text = fileName;
        }

        private void BtnImportClick(object sender, EventArgs e)
        {
            var fileName = this.txtFileName.Text.Trim();

            if (string.IsNullOrEmpty(fileName))
            {
                MessageBox.Show(@"Please select a file", @"Select", MessageBoxButtons.OKCancel);
                return;
            }

            if (!File.Exists(fileName))
            {
                MessageBox.Show(string.Format(@"File not found [{0}]",fileName), @"File not found", MessageBoxButtons.OKCancel);
                return;
            }

            // Each click builds a fresh helper. An exception from the job is not caught here, so
            // the success box appears only when CreateSubscriptionJob returns.
            SubscriptionsHelper subscHelper = new SubscriptionsHelper();

            subscHelper.CreateSubscriptionJob(fileName);

            MessageBox.Show(@"Successfully Imported Subscriptions");
        }

        private void BtnBrowseClick(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "XML Files|*.xml",
                Title = "Open XML Files"
            };

            // Cancelling the dialog leaves the current text, including any constructor value,
            // unchanged.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                this.txtFileName.Text = dlg.FileName;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnImport = new Button();
            this.txtFileName = new TextBox();
            this.btnBrowse = new Button();
            this.SuspendLayout();
            // 
            // btnImport
            // 
            this.btnImport.Location = new Point(149, 63);
            this.btnImport.Name = "btnImport";
            this.btnImport.Size = new Size(116, 23);
            this.btnImport.TabIndex = 0;
            this.btnImport.Text = "Import Subscriptions";
            this.btnImport.UseVisualStyleBackColor = true;
            this.btnImport.Click += new EventHandler(this.BtnImportClick);
            // 
            // txtFileName
            // 
            this.txtFileName.Location = new Point(5, 27);
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.Size = new Size(392, 20);
            this.txtFileName.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Location = new Point(403, 28);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(77, 20);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.BtnBrowseClick);
            // 
            // ImportSubscriptions
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(487, 98);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.txtFileName);
            this.Controls.Add(this.btnImport);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ImportSubscriptions";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ImportSubscriptions";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
