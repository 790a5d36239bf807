/*
 * A form with a device combo box and a preview box that exposes the device list, the selection and
 * the preview control. It forwards the combo's selection changes as its own SelectedDeviceChanged
 * event.
 */
namespace CameraViewer
{
	using System;
	using System.Windows.Forms;

	public partial class ViewerForm : Form
	{
		public event EventHandler SelectedDeviceChanged;

		public ViewerForm()
		{
			this.InitializeComponent();
		}

		public PreviewBox PreviewBox
		{
			get { return this.previewBox; }
		}

		public string[] DeviceNames
		{
			set
			{
				this.deviceCombo.Items.Clear();
				foreach (string deviceName in value)
				{
					this.deviceCombo.Items.Add(deviceName);
				}
			}
		}

		public int SelectedDevice
		{
			get { return this.deviceCombo.SelectedIndex; }
			// Setting a different index raises the combo's SelectedIndexChanged, so
			// SelectedDeviceChanged also fires for changes made in code.
			set { this.deviceCombo.SelectedIndex = value; }
		}

		private void deviceCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.SelectedDeviceChanged != null)
			{
				this.SelectedDeviceChanged(this, null);
			}
		}
	}
}
