namespace CameraViewer
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;

	partial class ViewerForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.deviceCombo = new System.Windows.Forms.ComboBox();
			this.previewBox = new PreviewBox();
			this.SuspendLayout();
			this.deviceCombo.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
				| AnchorStyles.Right)));
			this.deviceCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.deviceCombo.FormattingEnabled = true;
			this.deviceCombo.Location = new System.Drawing.Point(12, 12);
			this.deviceCombo.Name = "deviceCombo";
			this.deviceCombo.Size = new System.Drawing.Size(430, 21);
			this.deviceCombo.TabIndex = 1;
			this.deviceCombo.SelectedIndexChanged += new System.EventHandler(this.deviceCombo_SelectedIndexChanged);
			this.previewBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
				| AnchorStyles.Left) 
				| AnchorStyles.Right)));
			this.previewBox.BackColor = System.Drawing.SystemColors.Control;
			this.previewBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewBox.Location = new System.Drawing.Point(12, 39);
			this.previewBox.Name = "previewBox";
			this.previewBox.Size = new System.Drawing.Size(430, 325);
			this.previewBox.TabIndex = 0;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(454, 376);
			this.Controls.Add(this.deviceCombo);
			this.Controls.Add(this.previewBox);
			this.Name = "ViewerForm";
			this.Text = "Camera Viewer";
			this.ResumeLayout(false);

		}

		#endregion

		private PreviewBox previewBox;
		private System.Windows.Forms.ComboBox deviceCombo;
	}
}
