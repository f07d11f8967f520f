using System.Drawing;
using System.Windows.Forms;
using RENTELIOBranding;
using Xunit;

public class BrandingTests
{
    [Fact]
    public void RebrandReplacesTheProductName()
    {
        Assert.Equal("ZenmeZa TeamMessenger Server", BrandHelper.Rebrand("TotalSecureMessaging Server"));
    }

    [Fact]
    public void StatusImageOfAUserPictureFollowsTheStatusPrefix()
    {
        // A plain red picture lets each pixel checked below show whether the status changed it.
        Bitmap picture = new Bitmap(16, 16);
        using (Graphics g = Graphics.FromImage(picture))
            g.Clear(Color.FromArgb(255, 0, 0));

        // These statuses return the same instance, unchanged.
        Assert.Same(picture, BrandHelper.GetStatusImage(picture, "Online"));
        Assert.Same(picture, BrandHelper.GetStatusImage(picture, "Available : at my desk"));
        Assert.Same(picture, BrandHelper.GetStatusImage(picture, "Away"));

        // The copy into a Bitmap is needed because GetStatusImage returns an Image, which has no
        // GetPixel.
        Bitmap gray = new Bitmap(BrandHelper.GetStatusImage(picture, "Appear Offline"));
        // 76 matches 255 × 0.299, the usual luminance weight of red, truncated.
        Assert.Equal(Color.FromArgb(76, 76, 76).ToArgb(), gray.GetPixel(8, 8).ToArgb());

        Bitmap busy = new Bitmap(BrandHelper.GetStatusImage(picture, "Busy"));
        // Yellow at the left edge and the bottom, with red kept at the centre, shows a frame drawn
        // over the picture.
        Assert.Equal(Color.Yellow.ToArgb(), busy.GetPixel(1, 8).ToArgb());
        Assert.Equal(Color.Yellow.ToArgb(), busy.GetPixel(8, 14).ToArgb());
        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), busy.GetPixel(8, 8).ToArgb());

        Bitmap dnd = new Bitmap(BrandHelper.GetStatusImage(picture, "Do not disturb"));
        Assert.Equal(Color.Red.ToArgb(), dnd.GetPixel(15, 0).ToArgb());
        Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), dnd.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void StatusImageWithoutAUserPictureIsAStockPicture()
    {
        // A null status also gives a 16 by 16 picture.
        foreach (string status in new[] { "Online", "Offline", "Busy", "Do not disturb", null })
        {
            Image image = BrandHelper.GetStatusImage(null, status);
            Assert.Equal(new Size(16, 16), image.Size);
        }
    }

    [Fact]
    public void StatusIconsAreCachedByTheTextBeforeTheColon()
    {
        Icon busy = BrandHelper.GetStatusIcon("Busy");
        // "Busy : in a meeting" shares the cache entry of "Busy", because only the text before the
        // colon counts.
        Assert.Same(busy, BrandHelper.GetStatusIcon("Busy : in a meeting"));
        Assert.NotSame(busy, BrandHelper.GetStatusIcon("Online"));
        Assert.Equal(16, busy.Width);
    }

    [Fact]
    public void BrandFormRenamesNestedControls()
    {
        using (Form form = new Form())
        {
            Panel panel = new Panel();
            Label label = new Label();
            label.Text = "Welcome to TotalSecureMessaging";
            panel.Controls.Add(label);
            form.Controls.Add(panel);
            form.Text = "TotalSecureMessaging";

            BrandHelper.BrandForm(form);

            Assert.Equal("ZenmeZa TeamMessenger", form.Text);
            Assert.Equal("Welcome to ZenmeZa TeamMessenger", label.Text);
            Assert.NotNull(form.Icon);
        }
    }
}
