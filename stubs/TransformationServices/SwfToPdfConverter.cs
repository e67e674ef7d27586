// Stand-in for the real SWF-to-PDF converter of the transformation services, a SWF renderer
// that is not rebuilt here. It checks that the file is a SWF and writes a blank one-page PDF
// sized to the SWF's stage; it draws nothing of the movie.
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Elnerex.TransformationServices
{
    /// <summary>
    /// Stand-in converter from a SWF movie to a PDF file.
    /// </summary>
    public static class SwfToPdfConverter
    {
        /// <summary>
        /// Writes a one-page PDF, the page sized to the SWF's stage rectangle.
        /// </summary>
        /// <param name="swfFileLocation">The SWF to convert.</param>
        /// <param name="outputFileLocation">PDF output path and file name.</param>
        /// <returns>true once the PDF is written, false when the SWF is missing or not a SWF.</returns>
        public static bool CreatePdfFromSwf(string swfFileLocation, string outputFileLocation)
        {
            if (!File.Exists(swfFileLocation))
            {
                return false;
            }
            byte[] swf = File.ReadAllBytes(swfFileLocation);
            if (swf.Length < 9 || (swf[0] != 'F' && swf[0] != 'C') || swf[1] != 'W' || swf[2] != 'S')
            {
                return false;
            }
            byte[] body = swf;
            int offset = 8;
            if (swf[0] == 'C')
            {
                // The body after the 8-byte header is a zlib stream: a 2-byte header, then deflate.
                MemoryStream inflated = new MemoryStream();
                using (DeflateStream deflate = new DeflateStream(
                    new MemoryStream(swf, offset + 2, swf.Length - offset - 2), CompressionMode.Decompress))
                {
                    deflate.CopyTo(inflated);
                }
                body = inflated.ToArray();
                offset = 0;
            }

            // The stage rectangle: 5 bits giving the field size, then Xmin, Xmax, Ymin, Ymax in twips.
            int bits = body[offset] >> 3;
            int position = offset * 8 + 5;
            if ((position + 4 * bits + 7) / 8 > body.Length)
            {
                return false;
            }
            long[] rectangle = new long[4];
            for (int field = 0; field < 4; field++)
            {
                for (int bit = 0; bit < bits; bit++, position++)
                {
                    rectangle[field] = (rectangle[field] << 1) | (uint)((body[position >> 3] >> (7 - (position & 7))) & 1);
                }
                if (bits > 0 && (rectangle[field] >> (bits - 1)) == 1)
                {
                    rectangle[field] -= 1L << bits;
                }
            }
            string width = ((rectangle[1] - rectangle[0]) / 20.0).ToString("0.##", CultureInfo.InvariantCulture);
            string height = ((rectangle[3] - rectangle[2]) / 20.0).ToString("0.##", CultureInfo.InvariantCulture);

            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << >> >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xrefOffset = pdf.Length;
            pdf.Append(xref).Append("trailer\n<< /Size ").Append(objects.Length + 1)
                .Append(" /Root 1 0 R >>\nstartxref\n").Append(xrefOffset).Append("\n%%EOF\n");
            File.WriteAllText(outputFileLocation, pdf.ToString(), Encoding.ASCII);
            return true;
        }
    }
}
