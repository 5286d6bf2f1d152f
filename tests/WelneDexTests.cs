/*
 * Xunit tests for the WelneDex library, covering calendar invite bytes, mail sending against an
 * in-process SMTP server, image processing, time and text helpers, and an iterator wrapper. Every
 * test builds its own input: bitmaps are drawn in memory, partly by the SkewedLines helper, and
 * files go to a temporary folder that is removed afterwards. The mail test is the only one with
 * shared state: a message counter that is written by a background server loop and read once the
 * send has finished. Tests do not depend on each other or on call order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelneDex;
using Xunit;

namespace Tests
{
    public class WelneDexTests
    {
        [Fact]
        public void CreateICSInvite_FillsEveryPlaceholderOfTheTemplate()
        {
            TimeZoneInfo zone = TimeZoneInfo.Utc;
            byte[] bytes = EasyMail.CreateICSInvite(zone, new DateTime(2026, 3, 1, 10, 0, 0), new DateTime(2026, 3, 1, 11, 30, 0), "Room 4", "Review", "line one\nline two");
            string ics = Encoding.UTF8.GetString(bytes);

            // iCalendar output must use CRLF line endings, so the first and last lines are checked
            // with "\r\n" included.
            Assert.StartsWith("BEGIN:VCALENDAR\r\n", ics);
            Assert.EndsWith("END:VCALENDAR\r\n", ics);
            // Any leftover bracketed upper-case token, such as an unfilled template field, would
            // match this pattern and fail the test.
            Assert.DoesNotMatch(@"\[[A-Z]+\]", ics);
            Assert.Contains("BEGIN:VEVENT", ics);
            Assert.Contains("DTSTART;TZID=" + zone.Id + ":20260301T100000\r\n", ics);
            Assert.Contains("DTEND;TZID=" + zone.Id + ":20260301T113000\r\n", ics);
            Assert.Contains("TZOFFSETTO:0000\r\n", ics);
            Assert.Contains("SUMMARY:Review\r\n", ics);
            Assert.Contains("LOCATION:Room 4\r\n", ics);
            // The newline in the description must come out as the two characters backslash and n,
            // so the property stays on one physical line.
            Assert.Contains("DESCRIPTION:line one\\nline two\r\n", ics);
            // DTSTAMP is generated at run time, so only its shape is checked: eight date digits,
            // T, six time digits and the UTC marker Z.
            Assert.Matches(@"DTSTAMP:\d{8}T\d{6}Z\r\n", ics);

            zone = TimeZoneInfo.FindSystemTimeZoneById("Australia/Adelaide");
            ics = Encoding.UTF8.GetString(EasyMail.CreateICSInvite(zone, new DateTime(2026, 6, 1, 10, 0, 0), new DateTime(2026, 6, 1, 11, 0, 0), "Room 4", "Review", ""));
            Assert.Contains("TZOFFSETFROM:1030\r\nTZOFFSETTO:0930\r\n", ics);
            Assert.Contains("TZOFFSETFROM:0930\r\nTZOFFSETTO:1030\r\n", ics);
        }

        [Fact]
        public async Task EasyMail_FullMailboxIsRetriedOnceWithoutAttachments()
        {
            // An SMTP server whose mailbox is full: every message is refused with 552.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int messages = 0;
            _ = Task.Run(() =>
            {
                // Connections are accepted forever. The loop ends only when listener.Stop in the
                // finally block makes AcceptTcpClient throw inside this discarded task.
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (StreamReader reader = new StreamReader(client.GetStream()))
                    using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 ready");
                        // Each command line gets one reply until QUIT or end of stream, so EHLO,
                        // MAIL and RCPT all receive 250.
                        for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
                        {
                            if (line != "DATA")
                                writer.WriteLine("250 OK");
                            else
                            {
                                writer.WriteLine("354 go on");
                                // The message body is swallowed up to the lone "." terminator and
                                // is never inspected.
                                for (string data; (data = reader.ReadLine()) != null && data != ".";) { }
                                // The counter is incremented on the server thread for each
                                // completed DATA, before the 552 reply is sent.
                                messages++;
                                // 552 is a permanent SMTP failure, which the client sees after
                                // every message it submits.
                                writer.WriteLine("552 5.2.2 Exceeded storage allocation");
                            }
                        }
                        writer.WriteLine("221 bye");
                    }
            });
            try
            {
                EmailParameters parameters = new EmailParameters { SMTPServer = "127.0.0.1", SMTPPort = ((IPEndPoint)listener.LocalEndpoint).Port, FromEmail = "pm@fluency.test", ToList = { "vendor@fluency.test" }, Subject = "Files", Body = "Attached." };
                parameters.AddAttachment(new byte[] { 1, 2, 3 }, "files.zip");
                using (EasyMail mail = new EasyMail(parameters))
                {
                    // Send runs on the thread pool so WhenAny can race it against a 10 second
                    // delay. If Send hangs, Assert.Same fails instead of blocking the test run.
                    Task<EasyMail.SendResult> send = Task.Run(() => mail.Send());
                    Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
                    Assert.Equal(EasyMail.SendResult.UNKNOWN_FAILED, await send);
                    // Two DATA transmissions mean Send tried once, retried exactly once after the
                    // 552, and then gave up with UNKNOWN_FAILED.
                    Assert.Equal(2, messages);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Draws 21 black bars, each 300 by 3 pixels, at y from -120 to 120 in steps of 12 around
        /// the centre of a white 400 by 300 page. The whole set is rotated by the given angle, so
        /// the page has a known skew.
        /// </summary>
        private static Bitmap SkewedLines(double degrees)
        {
            Bitmap bmp = new Bitmap(400, 300, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TranslateTransform(200, 150);
                g.RotateTransform((float)degrees);
                for (int y = -120; y <= 120; y += 12)
                    g.FillRectangle(Brushes.Black, -150, y, 300, 3);
            }

            return bmp;
        }

        [Fact]
        public void WSImage_DeskewLevelsASkewedPage()
        {
            using (WSImage image = new WSImage())
            using (Bitmap page = SkewedLines(4))
            {
                image.LoadImage(page);
                // Only the magnitude is checked, so the sign convention of GetSkewAngle does not
                // matter.
                Assert.InRange(Math.Abs(image.GetSkewAngle()), 3, 5);

                image.DeskewImage();

                Assert.InRange(Math.Abs(image.GetSkewAngle()), 0, 1);
            }

            using (WSImage image = new WSImage())
            using (Bitmap page = SkewedLines(94))
            {
                image.LoadImage(page);
                image.ResizeImage(200, 150);
                // Bars drawn at 94 degrees and then rotated by 270 either way end up at 364 or
                // -176 degrees. Both equal 4 modulo 180, so the expected skew is again between 3
                // and 5, even after halving the size.
                image.RotatImage(WSImage.FluencyImageRotation.ROTATE270);
                Assert.InRange(Math.Abs(image.GetSkewAngle()), 3, 5);
            }

            using (WSImage image = new WSImage())
            using (Bitmap blank = new Bitmap(400, 300))
            {
                using (Graphics g = Graphics.FromImage(blank))
                    g.Clear(Color.White);
                image.LoadImage(blank);
                // An all-white page is expected to call for the hit-and-miss filter.
                Assert.True(image.ShouldHitandMissFilter());
            }
        }

        [Fact]
        public void WSImage_ColourConversionsAndMinimumSize()
        {
            using (WSImage image = new WSImage())
            using (Bitmap red = new Bitmap(100, 50))
            {
                using (Graphics g = Graphics.FromImage(red))
                    g.Clear(Color.FromArgb(200, 40, 10));
                image.LoadImage(red);

                image.ConvertBlackWhite();
                // The source colour is 200,40,10. After ConvertBlackWhite the test expects all
                // three channels to be equal at the sampled pixel.
                Color pixel = image.Img.GetPixel(10, 10);
                Assert.Equal(pixel.R, pixel.G);
                Assert.Equal(pixel.G, pixel.B);
                // ConvertBlackWhite changed Img, so the red bitmap is loaded again before the
                // grayscale conversion is compared with it.
                image.LoadImage(red);
                image.ConvertGrayscale();
                Color grey = image.Img.GetPixel(10, 10);
                Assert.Equal(new[] { grey.R, grey.R }, new[] { grey.G, grey.B });
                // The grey level from ConvertGrayscale must lie within 1 of the value
                // ConvertBlackWhite produced for the same colour.
                Assert.InRange(grey.R, pixel.R - 1, pixel.R + 1);

                image.SetMinImageSize(200);
                // The 100 by 50 image is expected at 400 by 200: the shorter side goes from 50 to
                // 200, a factor of 4, and the width is scaled by the same factor.
                Assert.Equal(new Size(400, 200), image.Img.Size);

                image.SetMinImageSize(100);
                // The shorter side is already 200, above the requested 100, so the size must not
                // change.
                Assert.Equal(new Size(400, 200), image.Img.Size);
            }

            using (WSImage image = new WSImage())
            using (Bitmap page = new Bitmap(400, 300, PixelFormat.Format24bppRgb))
            using (MemoryStream bmp = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.DarkBlue, 0, 0, 200, 300);
                }
                page.Save(bmp, ImageFormat.Bmp);
                // Loading from encoded BMP bytes checks the byte-array overload of LoadImage
                // rather than the Bitmap one.
                image.LoadImage(bmp.ToArray());
                image.ConvertTo1bpp();
                Assert.Equal(PixelFormat.Format1bppIndexed, image.Img.PixelFormat);
                // Colours are compared through ToArgb because Color equality also compares named
                // state, and Color.Black is named while GetPixel results are not. x=150 lies in
                // the dark blue half and x=250 in the white half.
                Assert.Equal(Color.Black.ToArgb(), image.Img.GetPixel(150, 10).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.Img.GetPixel(250, 10).ToArgb());
            }
        }

        [Fact]
        public void WSImage_SavesTiffPngAndJpeg()
        {
            // A per-run GUID folder keeps parallel or repeated runs from colliding, and the
            // finally block deletes it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "welnedex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using (WSImage image = new WSImage())
                using (Bitmap page = SkewedLines(0))
                {
                    image.LoadImage(page);
                    var formats = new Dictionary<WSImage.ImageExt, ImageFormat>
                    {
                        { WSImage.ImageExt.TIFF, ImageFormat.Tiff },
                        { WSImage.ImageExt.PNG, ImageFormat.Png },
                        { WSImage.ImageExt.JPEG, ImageFormat.Jpeg }
                    };
                    foreach (var format in formats)
                    {
                        // The enum value becomes its name in the file name, for example
                        // "page.TIFF".
                        string file = Path.Combine(dir, "page." + format.Key);
                        Assert.True(image.SaveImage(file, format.Key, 90));

                        using (WSImage reloaded = new WSImage())
                        {
                            reloaded.LoadImage(file);
                            // ImageFormat instances are compared by Guid, because a reloaded
                            // RawFormat is a different object from the static format.
                            Assert.Equal(format.Value.Guid, reloaded.Img.RawFormat.Guid);
                            Assert.Equal(page.Size, reloaded.Img.Size);
                        }
                    }

                    string png = Path.Combine(dir, "page." + WSImage.ImageExt.PNG);
                    byte[] saved = File.ReadAllBytes(png);
                    Assert.False(image.SaveImage(png, WSImage.ImageExt.ICO, 90));
                    Assert.Equal(saved, File.ReadAllBytes(png));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData(3725, "01:02:05")]
        [InlineData(131400, "36.5 hrs")]
        public void TimeUtilities_GetTimeFromLongInt(long seconds, string expected)
        {
            // 3725 seconds is 1 h 2 m 5 s, shown as a clock; 131400 seconds is 36.5 hours, shown
            // in decimal hours.
            Assert.Equal(expected, TimeUtilities.GetTimeFromLongInt(seconds));
        }

        [Fact]
        public void TimeUtilities_GetTimezoneFindsAZoneByItsName()
        {
            // The display-style name is expected to resolve to a zone whose standard offset is 8
            // hours behind UTC.
            Assert.Equal(TimeSpan.FromHours(-8), TimeUtilities.GetTimezone("Pacific Time (PST)").BaseUtcOffset);
        }

        [Fact]
        public void TextUtilities_ReadsGridCellsAndCsvFields()
        {
            using (System.Windows.Forms.DataGridView grid = new System.Windows.Forms.DataGridView())
            {
                grid.Columns.Add("name", "Name");
                grid.Rows.Add();
                // The new row's cell was never given a value, and DataRowGetValue is expected to
                // return an empty string for it.
                Assert.Equal("", TextUtilities.DataRowGetValue(grid.Rows[0], "name"));
            }

            // A quoted empty field must yield an empty string rather than a pair of quote
            // characters, keeping three fields.
            Assert.Equal(new List<string> { "a", "", "b" }, TextUtilities.GetStringArrayFromCSVLine("a,\"\",b"));
        }

        [Fact]
        public void TextUtilities_TINCutsAndMarks()
        {
            // Text longer than the limit is cut to 3 characters and the marker is appended. Text
            // that fits is returned unchanged, a limit of 0 means no cut, and null gives "".
            Assert.Equal("abc...", TextUtilities.TIN("abcdef", 3, "..."));
            Assert.Equal("abc", TextUtilities.TIN("abc", 3, "..."));
            Assert.Equal("abcdef", TextUtilities.TIN("abcdef", 0));
            Assert.Equal("", TextUtilities.TIN(null, 3));
        }

        [Fact]
        public void TextUtilities_ExtractIndiciesRemovesMarkers()
        {
            ValueTable<int> indicies;
            Assert.Equal("one two", TextUtilities.ExtractIndicies("[[one]] two", "[[", "]]", out indicies));
            // Each entry pairs an opening and a closing marker position in the returned text, with
            // -1 for the side that is absent. "one" ends at index 3 after the markers are removed.
            Assert.Equal(new[] { new[] { 0, -1 }, new[] { -1, 3 } }, indicies);

            Assert.Equal("ab", TextUtilities.ExtractIndicies("a##b", "#", "##", out indicies));
            // The closing marker "##" contains the opening marker "#". The test expects one entry
            // with both positions at 1, not a separate opening entry.
            Assert.Equal(new[] { new[] { 1, 1 } }, indicies);

            Assert.Equal("ab", TextUtilities.ExtractIndicies("a[b", "[", "]", out indicies));
            // An opening marker with no matching close still yields an entry, with -1 as its
            // closing position.
            Assert.Equal(new[] { new[] { 1, -1 } }, indicies);
        }

        [Fact]
        public void TextUtilities_IsCoreContentSameIgnoresTagsSpacesAndCase()
        {
            // Tags in braces, repeated spaces and letter case are ignored. A one-letter difference
            // in the text must still report a mismatch.
            Assert.True(TextUtilities.IsCoreContentSame("{T1}Hello World{T2}", "hello  world"));
            Assert.False(TextUtilities.IsCoreContentSame("Hello World", "Hello Word"));
        }

        [Fact]
        public void JavaStyleIterator_WalksOnceAndRejectsNull()
        {
            var iterator = new List<string> { "a", "b" }.GetJavaIter();
            Assert.True(iterator.HasNext());
            // Calling HasNext twice must not advance the iterator, so Next still returns the first
            // element.
            Assert.True(iterator.HasNext());
            Assert.Equal("a", iterator.Next());
            Assert.Equal("b", iterator.Next());
            Assert.False(iterator.HasNext());
            Assert.Throws<InvalidOperationException>(() => iterator.Next());

            // The cast gives the null literal a type, so the IEnumerable<string> constructor is
            // the one that receives it.
            Assert.Throws<ArgumentNullException>(() => new JavaStyleIterator<string>((IEnumerable<string>)null));
        }
    }
}
