/*
 * Runs the viewer form while a 40 ms timer calls its presenter's Update, about 25 times a second.
 */
namespace CameraViewer
{
	using System;
	using System.Windows.Forms;

	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			var form = new ViewerForm();
			var presenter = new PreviewPresenter(form);
			var timer = new Timer { Interval = 40 };
			timer.Tick += (sender, e) => presenter.Update();
			timer.Start();
			Application.Run(form);
		}
	}
}
