/*
 * Finds where a keyword appears in a PDF and returns the hits as a string of "page,x,y" entries
 * joined by "|". ConvertKeywordPos turns that string back into a list of KeywordPosition values,
 * and TGSignatureInfo.GetSealFieldPos calls the two in that order.
 */
using System;
using System.Collections.Generic;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

namespace CaltaLio
{
    class PdfHelper
    {
        public struct KeywordPosition
        {
            public int pageNum;
            public float posX;
            public float posY;
        };

        /// <summary>
        /// Pages are numbered from 1. Each page gets a new LocationTextExtractionStrategy so text
        /// from one page is not mixed into the next. ignoreCase 0 means a case-sensitive search;
        /// any other value makes it case-insensitive.
        /// </summary>
        public static string SearchKeyword(PdfReader pdfReader, String keyword, int ignoreCase)
        {
            string s = "";
            try
            {
                Boolean caseInsensitive = ignoreCase == 0 ? false : true;
                PdfReaderContentParser parser = new PdfReaderContentParser(pdfReader);
                LocationTextExtractionStrategy strategy = null;
                string str = null;
                for (int i = 1; i <= pdfReader.NumberOfPages; i++)
                {
                    strategy = new LocationTextExtractionStrategy();
                    parser.ProcessContent<LocationTextExtractionStrategy>(i, strategy);
                    str = strategy.GetKeywordLocation(i, keyword, caseInsensitive);
                    if (!String.IsNullOrEmpty(str))
                    {
                        if (s.Length > 0)
                        {
                            s += "|";
                        }
                        s += str;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure on any page throws away the matches already found and returns an empty
                // string, which callers treat as no match.
                tgLog.logWrite(e);
                s = "";
            }
            return s;
        }

        /// <summary>
        /// Each "|" item is split on commas into page, x and y. For example "3,120.5,64|5,10,20"
        /// gives page 3 at (120.5, 64) and page 5 at (10, 20). Null or empty input gives an empty
        /// list.
        /// </summary>
        public static List<KeywordPosition> ConvertKeywordPos(string keyWordPos)
        {
            List<KeywordPosition> keywordList = new List<KeywordPosition>();

            if (!String.IsNullOrEmpty(keyWordPos))
            {
                string[] strPos = keyWordPos.Split('|');
                foreach (string keywordPos in strPos)
                {
                    string[] strSplit = keywordPos.Split(',');

                    KeywordPosition pos = new KeywordPosition();
                    pos.pageNum = Convert.ToInt32(strSplit[0]);
                    pos.posX = Convert.ToSingle(strSplit[1]);
                    pos.posY = Convert.ToSingle(strSplit[2]);

                    keywordList.Add(pos);
                }
            }
            return keywordList;
        }
    }
}
