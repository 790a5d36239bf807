/*
 * Declares four alignment values; Normal, listed first, is zero and the default.
 */
namespace CameraViewer.Capturing {
	public enum Alignment {
		Normal,
		UpsideDown,
		FlipHorizontal,
		FlipVertical
	}
}
