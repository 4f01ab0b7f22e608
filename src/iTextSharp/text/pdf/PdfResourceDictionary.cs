using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace iTextSharp.text.pdf {
    /**
     * Implements a <CODE>PdfName</CODE> to <CODE>PdfObject</CODE> dictionary.
     * A Dictionary is a collection of key/value pair where the key is always a
     * <CODE>PdfName</CODE> and the value any <CODE>PdfObject</CODE>.Methods are provided
     * to add, change, delete and get values from the Dictionary.<P>
     *
     * Elements themselves can be added and removed from an existing dictionary using the
     * <code>put</code> and <code>remove</code> method as if the
     * dictionary were a <code>Hashtable</code>.  However,typed 'put' and
     * 'get' methods are available for simple objects like integers or
     * booleans that can be directly cast to and from the native Java types.
     *
     * @see		BadPdfFormatException
     * @see		PdfObject
     */

    public class PdfResourceDictionary : PdfDictionary {
      /// <summary>
      /// Each pushed dictionary is a scope on a stack, and the most recently pushed one is searched
      /// first.
      /// </summary>
      private List<PdfDictionary> _resourceStack = new List<PdfDictionary>();

      public void Push(PdfDictionary resources) {
        _resourceStack.Add(resources);
      }
      /// <summary>
      /// Must be paired with an earlier Push; on an empty stack RemoveAt(-1) throws.
      /// </summary>
      public void Pop() {
        _resourceStack.RemoveAt(_resourceStack.Count - 1);
      }

      /// <summary>
      /// Only the stack is emptied; entries stored in this dictionary itself stay and remain the
      /// final fallback.
      /// </summary>
      public override void Clear() {
        _resourceStack.Clear();
      }

      public override PdfObject GetDirectObject(PdfName key) {
        // note, this isn't exactly PDF semantics for how resources are shared between nested
        // objects. To make this more correct, we would need to have a very specific parent
        // and child relationship for every stack level object that carefully checked (and
        // converted) all entries
        // this seems to be what pdfium does
        // http://en.wikipedia.org/wiki/Resource_%28Adobe_PDF%29#Resource_inheritance
        for (int i = _resourceStack.Count - 1; i >= 0; i--) {
          PdfDictionary resources = _resourceStack[i];
          // Null scopes are skipped, so the search continues into the next outer scope.
          if (resources != null) {
            PdfObject obj = resources.GetDirectObject(key);
            if (obj != null) {
              return obj;
            }
          }
        }
        // Reached only when no pushed scope holds the key.
        return base.GetDirectObject(key);
      }


    }

}
