/*
 * Draws preview bitmaps in 32-bit premultiplied ARGB; the caller owns each returned bitmap and
 * must dispose it. Render rotates the nodes, tilts them, fits the projected extent into the canvas
 * with margins, and draws the sample edges over a light grid with the header counts in the corner.
 * Placeholder draws a bordered box with centred text instead.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WumBrowser;

internal static class ThumbnailRenderer
{
    public static Bitmap Render(WumGeometry geometry, int width = 640, int height = 440)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(Color.FromArgb(248, 250, 252));
        using var grid = new Pen(Color.FromArgb(229, 234, 240), 1);
        for (var x = 24; x < width; x += 32) graphics.DrawLine(grid, x, 0, x, height);
        for (var y = 24; y < height; y += 32) graphics.DrawLine(grid, 0, y, width, y);

        // This array runs parallel to Nodes, so SampleLines indices address it directly.
        var projected = new (double X, double Y)[geometry.Nodes.Count];
        // The view is fixed: a rotation of -0.48 rad about Z, then a tilt of 0.55 rad. Only the
        // rotated x and the tilted height are kept; depth is discarded.
        var cosa = Math.Cos(-0.48); var sina = Math.Sin(-0.48);
        var cose = Math.Cos(0.55); var sine = Math.Sin(0.55);
        var minX = double.PositiveInfinity; var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity; var maxY = double.NegativeInfinity;
        for (var index = 0; index < geometry.Nodes.Count; index++)
        {
            var node = geometry.Nodes[index];
            var x1 = node.X * cosa - node.Y * sina;
            var y1 = node.X * sina + node.Y * cosa;
            var z2 = node.Z * cose - y1 * sine;
            projected[index] = (x1, z2);
            minX = Math.Min(minX, x1); minY = Math.Min(minY, z2);
            maxX = Math.Max(maxX, x1); maxY = Math.Max(maxY, z2);
        }
        // Margins total 80 px across and 70 px down, and the 1e-9 floor prevents division by zero
        // when the extent is flat. Example: at 640x420 with an extent of 100 by 50, scale is
        // min(560/100, 350/50) = min(5.6, 7.0) = 5.6.
        var scale = Math.Min((width - 80) / Math.Max(1e-9, maxX - minX), (height - 70) / Math.Max(1e-9, maxY - minY));
        var offsetX = width / 2.0 - (minX + maxX) * scale / 2.0;
        // The offsets centre the projected box on the canvas. Y is added here and subtracted at
        // draw time because screen Y grows downward.
        var offsetY = height / 2.0 + (minY + maxY) * scale / 2.0;
        using var pen = new Pen(Color.FromArgb(67, 104, 132), 1.05f);
        foreach (var line in geometry.SampleLines)
        {
            // The unsigned casts reject negative and too-large indices in a single comparison, and
            // such lines are skipped without notice.
            if ((uint)line.A >= (uint)projected.Length || (uint)line.B >= (uint)projected.Length) continue;
            var a = projected[line.A]; var b = projected[line.B];
            graphics.DrawLine(pen, (float)(offsetX + a.X * scale), (float)(offsetY - a.Y * scale), (float)(offsetX + b.X * scale), (float)(offsetY - b.Y * scale));
        }
        using var brush = new SolidBrush(Color.FromArgb(31, 78, 121));
        using var font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
        // The N0 format groups thousands using the current culture.
        var label = $"{geometry.Header.NodeCount:N0} 节点  |  {geometry.Header.ElementCount:N0} 单元";
        graphics.DrawString(label, font, brush, 18, height - 30);
        return bitmap;
    }

    public static Bitmap Placeholder(string text, int width = 640, int height = 440)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.FromArgb(241, 245, 249));
        using var border = new Pen(Color.FromArgb(203, 213, 225), 2);
        graphics.DrawRectangle(border, 20, 20, width - 40, height - 40);
        using var brush = new SolidBrush(Color.FromArgb(71, 85, 105));
        using var font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Drawing into the inset rectangle wraps long text and centres it both ways inside the
        // border.
        graphics.DrawString(text, font, brush, new RectangleF(20, 20, width - 40, height - 40), format);
        return bitmap;
    }
}
