using System.Drawing;
using System.Windows.Forms;

namespace RENTELIOBranding
{
	/// <summary>
	/// Holds the stock status pictures (1 user, 2 disabled user, 3 busy, 4 do not disturb) and the
	/// application icon. The art is missing: each picture is a blank 16x16 placeholder.
	/// </summary>
	public class StaticImages : Form
	{
		public ImageList imageList1;

		public StaticImages()
		{
			imageList1 = new ImageList();
			imageList1.ImageSize = new Size(16, 16);
			for (int i = 0; i < 5; i++)
			{
				imageList1.Images.Add(new Bitmap(16, 16));
			}
		}
	}
}
