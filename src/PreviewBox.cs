namespace CameraViewer
{
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Paints the preview image scaled to fit, with its aspect kept and centered. The image is not
	/// disposed here: the capturer reuses its preview bitmap.
	/// </summary>
	public class PreviewBox : Panel
	{
		private Bitmap previewImage;

		public PreviewBox()
		{
			this.DoubleBuffered = true;
		}

		public Bitmap PreviewImage
		{
			set
			{
				this.previewImage = value;
				this.Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (this.previewImage != null)
			{
				e.Graphics.DrawImage(this.previewImage, ImageUtilities.ZoomToRect(this.previewImage.Size, this.ClientRectangle));
			}
		}
	}
}
