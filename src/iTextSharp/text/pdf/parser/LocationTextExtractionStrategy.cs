/*
 * Finds each occurrence of a keyword among the text pieces collected for one page and returns each
 * match's centre as "page,x,y". Pieces are grouped into lines by baseline angle and perpendicular
 * distance, then ordered along the line and split into characters. FindInLine builds each line's
 * text with spaces inserted at gaps and matches the keyword against it, treating small gaps as
 * optional spaces. Results appear in line order, top line first within each angle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace iTextSharp.text.pdf.parser
{
    public partial class LocationTextExtractionStrategy
    {
        /// <summary>
        /// 关键字在页面中的位置，每处一项"page,x,y"，以"|"连接
        /// x、y为关键字文字框（首字起点到末字终点，下行线到上行线）的中心，页面用户空间坐标，印章即以此点为中心。
        /// 同一行的文字片段连在一起查找，关键字可跨多个片段。
        /// </summary>
        public string GetKeywordLocation(int page, string keyword, bool ignoreCase)
        {
            // An empty keyword or a page with no collected text gives an empty string, the same as
            // no match.
            if (string.IsNullOrEmpty(keyword) || pieces.Count == 0)
            {
                return "";
            }
            // 片段按方向、行（到原点的垂直距离，自上而下）、行内位置排序
            var sorted = pieces.Select(p => new { Piece = p, Dir = Direction(p.GetBaseline()) })
                .Select(p => new { p.Piece, p.Dir, Angle = (int)Math.Round(Math.Atan2(p.Dir[1], p.Dir[0]) * 180 / Math.PI),
                    Perp = Cross(p.Dir, p.Piece.GetBaseline().GetStartPoint()) })
                .OrderBy(p => p.Angle).ThenByDescending(p => p.Perp).ToList();
            // Angle is the baseline direction rounded to whole degrees. Perp is the signed
            // distance of a piece's start from the line through the origin along that direction.
            // For example, horizontal text at y = 700 has Angle 0 and Perp 700, so higher lines
            // sort first.
            List<string> found = new List<string>();
            for (int i = 0; i < sorted.Count;)
            {
                int j = i + 1;
                // Pieces with the same angle whose Perp lies within a quarter of the first piece's
                // height, and never less than 0.5, join its line. For example, a height of 12
                // gives a tolerance of 3.
                float tolerance = Math.Max(0.5f, Height(sorted[i].Piece) / 4);
                while (j < sorted.Count && sorted[j].Angle == sorted[i].Angle && Math.Abs(sorted[j].Perp - sorted[i].Perp) <= tolerance) j++;
                float[] dir = sorted[i].Dir;
                // Pieces in a line are ordered by the projection of their start on the direction
                // and then split into characters, so one keyword may span pieces.
                List<TextRenderInfo> line = sorted.Skip(i).Take(j - i).OrderBy(p => Dot(dir, p.Piece.GetBaseline().GetStartPoint()))
                    .SelectMany(p => p.Piece.GetCharacterRenderInfos()).ToList();
                FindInLine(line, dir, page, keyword, ignoreCase, found);
                i = j;
            }
            return string.Join("|", found);
        }

        /// <summary>
        /// 一行的文字：字间空隙超过字高的0.15倍时插入可略过的空格，超过一个字高时插入必须对上的空格。
        /// </summary>
        private static void FindInLine(List<TextRenderInfo> chars, float[] dir, int page, string keyword, bool ignoreCase, List<string> found)
        {
            // owner maps each character of the built text to its render info, with null for
            // inserted spaces. skippable marks which inserted spaces matching may pass over.
            StringBuilder text = new StringBuilder();
            List<TextRenderInfo> owner = new List<TextRenderInfo>();
            List<bool> skippable = new List<bool>();
            for (int k = 0; k < chars.Count; k++)
            {
                // Gaps are measured only between two non-blank characters; blank characters
                // already contribute their own text.
                if (k > 0 && !string.IsNullOrWhiteSpace(chars[k].GetText()) && !string.IsNullOrWhiteSpace(chars[k - 1].GetText()))
                {
                    // The gap runs from the end of the previous character to the start of this
                    // one, along the line. With height 10, a gap of 1 adds nothing, 5 adds an
                    // optional space and 12 adds a required one.
                    float gap = Dot(dir, chars[k].GetBaseline().GetStartPoint()) - Dot(dir, chars[k - 1].GetBaseline().GetEndPoint());
                    float h = Height(chars[k]);
                    if (gap > h * 0.15f)
                    {
                        text.Append(' ');
                        owner.Add(null);
                        skippable.Add(gap <= h);
                    }
                }
                foreach (char c in chars[k].GetText())
                {
                    text.Append(c);
                    owner.Add(chars[k]);
                    skippable.Add(false);
                }
            }
            // A match must start at a real character. A mismatch passes an optional space but
            // stops at a real character or a required space, which only a space in the keyword can
            // match.
            for (int start = 0; start < text.Length; start++)
            {
                if (owner[start] == null)
                {
                    continue;
                }
                int pos = start, n = 0;
                while (n < keyword.Length && pos < text.Length)
                {
                    if (Same(text[pos], keyword[n], ignoreCase)) n++;
                    else if (!skippable[pos]) break;
                    pos++;
                }
                if (n < keyword.Length)
                {
                    continue;
                }
                // The box runs from the start of the first matched character to the end of the
                // last real character. For example, starts at (100,710)/(100,698) and ends at
                // (140,710)/(140,698) give centre (120,704).
                TextRenderInfo first = owner[start], last = owner.Take(pos).Last(o => o != null);
                Vector a = Mid(first.GetAscentLine().GetStartPoint(), first.GetDescentLine().GetStartPoint());
                Vector b = Mid(last.GetAscentLine().GetEndPoint(), last.GetDescentLine().GetEndPoint());
                Vector centre = Mid(a, b);
                // The invariant culture fixes the decimal point, and "0.##" keeps at most two
                // decimals.
                found.Add(page + "," + centre[Vector.I1].ToString("0.##", CultureInfo.InvariantCulture) + ","
                    + centre[Vector.I2].ToString("0.##", CultureInfo.InvariantCulture));
                // Matches do not overlap: the search resumes after the matched text.
                start = pos - 1;
            }
        }

        private static bool Same(char a, char b, bool ignoreCase)
        {
            return a == b || (ignoreCase && char.ToUpperInvariant(a) == char.ToUpperInvariant(b));
        }

        private static float[] Direction(LineSegment s)
        {
            float dx = s.GetEndPoint()[Vector.I1] - s.GetStartPoint()[Vector.I1], dy = s.GetEndPoint()[Vector.I2] - s.GetStartPoint()[Vector.I2];
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            // A baseline shorter than 1e-4 is treated as horizontal, which avoids dividing by
            // zero.
            return len < 1e-4f ? new float[] { 1, 0 } : new float[] { dx / len, dy / len };
        }

        private static float Height(TextRenderInfo t)
        {
            // Using the distance between the ascent and descent starts gives the right height for
            // rotated text too.
            Vector a = t.GetAscentLine().GetStartPoint(), d = t.GetDescentLine().GetStartPoint();
            float dx = a[Vector.I1] - d[Vector.I1], dy = a[Vector.I2] - d[Vector.I2];
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Dot gives a point's position along the direction, and Cross gives its signed distance
        /// across it.
        /// </summary>
        private static float Dot(float[] dir, Vector v) { return dir[0] * v[Vector.I1] + dir[1] * v[Vector.I2]; }
        private static float Cross(float[] dir, Vector v) { return dir[0] * v[Vector.I2] - dir[1] * v[Vector.I1]; }
        private static Vector Mid(Vector a, Vector b) { return new Vector((a[Vector.I1] + b[Vector.I1]) / 2, (a[Vector.I2] + b[Vector.I2]) / 2, 1); }
    }
}
