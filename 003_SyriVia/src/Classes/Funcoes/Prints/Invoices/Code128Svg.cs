/*
 * Turns a string into a Code 128 barcode as SVG markup or a base64 data URI. CreateDataUri wraps
 * CreateSvg, which asks Encode for the full symbol list (start, data, check, stop), joins each
 * symbol's width pattern from Patterns, and draws the runs as rectangles. Encode uses DigitRun at
 * each position to choose between two-digit symbols and one-character symbols, and it emits a
 * switch symbol whenever the choice changes. Only constant tables are shared, so calls are
 * independent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Invoices
{
    /// <summary>
    /// Code 128 barcode drawn as SVG, used for the access key on the DANFE. Runs of four or more
    /// digits (or a whole even-length digit tail) go in code set C, two digits per symbol; the rest
    /// goes in code set B (ASCII 32 to 127).
    /// </summary>
    public static class Code128Svg
    {
        /// <summary>
        /// Bar and space widths, in modules, of the symbol values 0 to 105 and of the stop symbol.
        /// </summary>
        private static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        private const int CodeB = 100;
        private const int CodeC = 99;
        private const int StartB = 104;
        private const int StartC = 105;
        private const int Stop = 106;
        /// <summary>
        /// Ten blank modules sit on each side: they are counted in the viewBox width, and drawing
        /// starts at x = 10.
        /// </summary>
        private const int QuietZoneModules = 10;

        /// <summary>
        /// Returns "data:image/svg+xml;base64,..." holding the barcode of <paramref name="data"/>,
        /// scaled to the given width and height (the quiet zones included).
        /// </summary>
        public static string CreateDataUri(string data, int width, int height)
        {
            string svg = CreateSvg(data, width, height);
            return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
        }

        public static string CreateSvg(string data, int width, int height)
        {
            // Data is checked later, in Encode, so bad data throws ArgumentException and a bad
            // size throws ArgumentOutOfRangeException.
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));

            List<int> symbols = Encode(data);
            var modules = new StringBuilder();
            foreach (int symbol in symbols)
                modules.Append(Patterns[symbol]);

            // The viewBox width is 20 plus the sum of every pattern digit, so one unit equals one
            // module.
            int totalModules = QuietZoneModules * 2;
            foreach (char w in modules.ToString())
                totalModules += w - '0';

            var svg = new StringBuilder();
            svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(width)
               .Append("\" height=\"").Append(height)
               .Append("\" viewBox=\"0 0 ").Append(totalModules).Append(' ').Append(height)
               .Append("\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\">");
            // Only bars are drawn; spaces and quiet zones show this white background.
            svg.Append("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/>");

            int x = QuietZoneModules;
            // Every pattern except the final stop has six widths, so the toggle starts each symbol
            // again on a bar.
            bool bar = true;
            foreach (char w in modules.ToString())
            {
                int size = w - '0';
                if (bar)
                    svg.Append("<rect x=\"").Append(x.ToString(CultureInfo.InvariantCulture))
                       .Append("\" y=\"0\" width=\"").Append(size.ToString(CultureInfo.InvariantCulture))
                       .Append("\" height=\"").Append(height.ToString(CultureInfo.InvariantCulture))
                       .Append("\" fill=\"#000\"/>");
                // Spaces advance x without drawing.
                x += size;
                bar = !bar;
            }

            svg.Append("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Symbol values of the whole barcode: start, data, check symbol and stop.
        /// </summary>
        internal static List<int> Encode(string data)
        {
            if (string.IsNullOrEmpty(data)) throw new ArgumentException("Conteúdo do código de barras vazio.", nameof(data));
            foreach (char c in data)
                if (c < 32 || c > 127)
                    throw new ArgumentException("Caractere não suportado no código de barras: " + (int)c, nameof(data));

            var symbols = new List<int>();
            // Zero means no start symbol yet; after that, set holds StartC or StartB to mark the
            // active code set.
            int set = 0;
            int i = 0;
            while (i < data.Length)
            {
                int digits = DigitRun(data, i);
                // For "A123": at i=1 the run is 3, odd and to the end, so '1' goes in set B; at
                // i=2 the run "23" is even and to the end, so it goes in set C.
                bool useC = digits >= 4 || (digits >= 2 && digits == data.Length - i && digits % 2 == 0);
                if (useC)
                {
                    // The first data chunk gets a start symbol, and a later change of set gets a
                    // switch symbol instead.
                    if (set != StartC) symbols.Add(set == 0 ? StartC : CodeC);
                    set = StartC;
                    // An odd run leaves its last digit for code set B.
                    int pairs = digits / 2;
                    // A run of 5 gives 2 pairs, and its fifth digit starts a run of 1 on the next
                    // pass.
                    for (int p = 0; p < pairs; p++, i += 2)
                        symbols.Add((data[i] - '0') * 10 + (data[i + 1] - '0'));
                }
                else
                {
                    if (set != StartB) symbols.Add(set == 0 ? StartB : CodeB);
                    set = StartB;
                    // Set B values are the character code minus 32, so 'A' (65) becomes 33.
                    symbols.Add(data[i] - 32);
                    i++;
                }
            }

            // The start symbol has weight 1 and each later symbol is weighted by its position. For
            // StartC, 12, 34: 105 + 12·1 + 34·2 = 185, and 185 % 103 = 82.
            int check = symbols[0];
            for (int k = 1; k < symbols.Count; k++)
                check += symbols[k] * k;
            symbols.Add(check % 103);
            symbols.Add(Stop);
            return symbols;
        }

        private static int DigitRun(string data, int start)
        {
            int n = 0;
            // This counts consecutive ASCII digits from start and returns 0 when data[start] is
            // not a digit.
            while (start + n < data.Length && data[start + n] >= '0' && data[start + n] <= '9')
                n++;
            return n;
        }
    }
}
