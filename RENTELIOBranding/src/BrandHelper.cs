/*
 * Supplies rebranded text, form icons and presence images for a Windows Forms UI. Branding swaps
 * one fixed product name for the app name in control text, walking every child control. Status
 * strings are matched by prefix. With a user picture, the picture is returned unchanged, grayed,
 * or framed in yellow or red; without one, a stock image from StaticImages is used. Status icons
 * are drawn from those stock images at 16x16 and cached per status.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;

namespace RENTELIOBranding
{
	public class BrandHelper
	{
		public static string Rebrand(string str)
		{
			return str.Replace("TotalSecureMessaging",GetAppName());
		}


		public static string GetAppName()
		{
			return "ZenmeZa TeamMessenger";
		}



		public static Image GetUserImage()
		{
			return new StaticImages().imageList1.Images[1];
		}

		public static Image GetDisabledUserImage()
		{
			return new StaticImages().imageList1.Images[2];
		}


		private static Image ToGrayScale( Image img)
		{
			Bitmap b= new Bitmap(img);
			for(int x=0; x<b.Width; x++)
			{
				for(int y=0; y<b.Height; y++)
				{
					Color color = b.GetPixel(x, y);

					byte r=color.R;
					byte g=color.G;
					byte bl=color.B;

					// Weighted luma, e.g. pure red (255,0,0) gives 0.299*255 = 76.2, truncated to
					// 76 gray; FromArgb with three values makes the pixel opaque.
					byte lum = (byte)((0.299 * r + 0.587 * g + 0.114 * bl));

					bl=g=r=lum;
					color=Color.FromArgb( r, g, bl);

					b.SetPixel(x, y, color);
				}
			}

			Image newImage=new Bitmap(b);
			b.Dispose();
			return newImage;
		}

		/// <summary>
		/// Paints a two-pixel frame on all four edges and leaves the interior as is; an image under
		/// four pixels wide is filled completely.
		/// </summary>
		private static Image AddBorder(Image img, Color col)
		{
			Bitmap b= new Bitmap(img);
			for(int x=0, maxx=b.Width; x<maxx; x++)
			{
				for(int y=0, maxy=b.Height; y<maxy; y++)
				{
					if(x==0 || x==1
						|| y==0 || y==1
						|| x==maxx-2 || x==maxx-1
						|| y==maxy-2 || y==maxy-1)
					{
						b.SetPixel(x, y, col);
					}
				}
			}

			Image newImage=new Bitmap(b);
			b.Dispose();
			return newImage;
		}


		public static Image GetStatusImage( Image userImage, string status)
		{
			// Null becomes empty, which matches no prefix and so falls through to the defaults
			// below.
			if(status==null)
				status="";
			if(userImage!=null)
			{
				if(status.StartsWith("Online") || status.StartsWith("Available" ))	
				{
					return userImage;
				}
				else
					if(status.StartsWith("Offline") || status.StartsWith("Appear Offline") )	
				{
					return ToGrayScale(userImage);
				}
				else
					if(status.StartsWith("Busy"))	
				{
					return AddBorder(userImage, Color.Yellow);
				}
				else
					if(status.StartsWith("Do not disturb"))	
				{
					return AddBorder(userImage, Color.Red);
				}

				// An unrecognised status keeps the picture unchanged.
				return userImage;
			}

			


			if(status.StartsWith("Online") || status.StartsWith("Available") )	
			{
				return GetUserImage();
			}
			else
				if(status.StartsWith("Offline")|| status.StartsWith("Appear Offline") )
			{
				return GetDisabledUserImage();
			}
			else
				if(status.StartsWith("Busy"))	
			{
				return new StaticImages().imageList1.Images[3];
			}
			else
				if(status.StartsWith("Do not disturb"))	
			{
				return new StaticImages().imageList1.Images[4];
			}

			return GetDisabledUserImage();
		}

		static Hashtable sm_statusImages=new Hashtable();
		static Hashtable sm_statusIcons=new Hashtable();

		//status: online,offline, busy, donotdisturb

		public static Icon GetStatusIcon(string status)
		{
			if(status==null)
				status="";

			// "Busy : away" is cut to "Busy", so statuses with suffixes share one cached icon.
			if(status.IndexOf(" : ")>=0)
				status=status.Substring(0, status.IndexOf(" : ") );
			// Icons are built once per trimmed status and kept in the static table.
			if(sm_statusIcons [status]!=null)
				return sm_statusIcons[status] as Icon;

			Image img=GetStatusImage(null, status );
			Bitmap i=new Bitmap(16, 16);
			Graphics g=Graphics.FromImage(i);
			g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			g.DrawImage(img, 0,0, 16, 16);
			g.Flush();
			g.Dispose();
			Icon icon=Icon.FromHandle(i.GetHicon());
			sm_statusIcons [status]=icon;
			return icon;
		}


		public static void BrandForm(Form f)
		{
			f.Icon=new StaticImages().Icon;
			BrandControl(f);
		}
		/// <summary>
		/// Depth-first recursion rewrites the Text of every nested control.
		/// </summary>
		public static void BrandControl(Control c)
		{
			c.Text=Rebrand (c.Text);

			foreach(Control childControl in c.Controls)
			{
				BrandControl(childControl);
			}
		}

	}
}
