/*
 * Rescales image files in place. Each one is drawn onto a white 1000x1000 canvas with its aspect
 * ratio kept, and the result overwrites the source file. Images that already fit are centred at
 * their own size and are not enlarged. Larger images are fitted to the canvas edge that limits
 * them and centred on the other axis. Files whose processing throws are logged and left out of the
 * returned sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Dorsatec.Agora.Exchange
{
    internal static class MyExtensionLINQ
    {
        public static IEnumerable<FileInfo> ScaleImages(this IEnumerable<FileInfo> images)
        {
            // Target canvas size, used by both the centring and the fitting arithmetic below.
            var newWidth = 1000;
            var newHeight = 1000;
            // Collects the files whose open, decode, draw or save threw.
            var failImages = new List<FileInfo>();
            // Enumerated once, so the objects that failed are the ones left out below.
            images = images.ToList();
            foreach (var image in images)
            {
                try
                {
                    using (var fs = new FileStream(image.FullName, FileMode.Open))
                    using (var orFoto = System.Drawing.Image.FromStream(fs))
                    using (System.Drawing.Image scaledImage = new System.Drawing.Bitmap(newWidth, newHeight))
                    using (var g = Graphics.FromImage(scaledImage))
                    {
                        // The white fill becomes the margin wherever the drawn image does not
                        // cover the canvas.
                        g.FillRectangle(Brushes.White, 0, 0, newWidth, newHeight);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        float orW = orFoto.Width;
                        float orH = orFoto.Height;
                        float prW = newWidth;
                        float prH = newHeight;
                        // Images that fit both dimensions are drawn at native size and centred;
                        // for example, 600x400 gets offset (200, 300).
                        if (orW <= prW && orH <= prH)
                        {
                            int destX = (newWidth - orFoto.Width) / 2;
                            int destY = (newHeight - orFoto.Height) / 2;
                            g.DrawImage(orFoto, destX, destY, orFoto.Width, orFoto.Height);
                        }
                        else
                        {
                            // A wider aspect than the canvas fits width to 1000 and scales the
                            // height; for example, 2000x1000 gives z = 500 and y = 250.
                            if ((orW / orH) > (prW / prH))
                            {
                                float z = orH * (prW / orW);
                                float y = (prH - z) / 2;
                                // Offsets below one pixel snap to the edge.
                                if (y < 1) y = 0;
                                g.DrawImage(orFoto, 0, y, prW, z);
                            }
                            else
                            {
                                // A taller or equal aspect fits the height; for example, 1000x2000
                                // gives z = 500 and x = 250, while 2000x2000 gives z = 1000 and x
                                // = 0.
                                float z = orW * (prH / orH);
                                float x = (prW - z) / 2;
                                if (x < 1) x = 0;
                                g.DrawImage(orFoto, x, 0, z, prH);
                            }
                        }
                        // The source stream stays open while it is drawn and is closed before the
                        // source file is replaced here, so the original pixels are gone after this
                        // call.
                        fs.Close();
                        scaledImage.Save(image.FullName);
                    }
                }
                catch (Exception err)
                {
                    Log.Add(err.Message);
                    failImages.Add(image);
                }
            }
            // Scaling has already run for every file, and only this filter is deferred until the
            // caller enumerates.
            return images.Where(image => !failImages.Contains(image));
        }   
    }
}
