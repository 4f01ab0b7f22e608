/*
 * Example host: does the part of the program that loads the control. It creates the real
 * TGPDFSign and reads calls from standard input, one per line, tab-separated: the method name
 * (of PDFSignInterface, or IObjectSafety), then its arguments; "@path" stands for that file's text.
 * It prints each call's return value on a line of its own (out values joined by "/"; a call that
 * fails as a COM call would gives "HRESULT 0x...").
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CaltaLio;

class Program
{
    static int Main()
    {
        TGPDFSign control = new TGPDFSign();
        Type[] surfaces = { typeof(PDFSignInterface), typeof(IObjectSafety) };
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            string[] parts = line.Split('\t');
            MethodInfo declared = surfaces.SelectMany(t => t.GetMethods()).FirstOrDefault(m => m.Name == parts[0]);
            if (declared == null)
            {
                Console.WriteLine("unknown method: " + parts[0]);
                Console.Out.Flush();
                continue;
            }
            ParameterInfo[] ps = declared.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                string text = i + 1 < parts.Length ? parts[i + 1] : "";
                if (text.StartsWith("@")) text = File.ReadAllText(text.Substring(1));
                Type type = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                args[i] = ps[i].IsOut ? null : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            MethodInfo method = typeof(TGPDFSign).GetMethod(declared.Name, ps.Select(p => p.ParameterType).ToArray());
            object ret;
            try
            {
                ret = method.Invoke(control, args);
            }
            catch (TargetInvocationException e)
            {
                // what a COM caller gets back: the failure's HRESULT
                Console.WriteLine("HRESULT 0x" + e.InnerException.HResult.ToString("X8"));
                Console.Out.Flush();
                continue;
            }
            string[] outs = ps.Where(p => p.IsOut).Select(p => Convert.ToString(args[p.Position], CultureInfo.InvariantCulture)).ToArray();
            Console.WriteLine(method.ReturnType == typeof(void) ? string.Join("/", outs) : Convert.ToString(ret, CultureInfo.InvariantCulture));
            Console.Out.Flush();
        }
        return 0;
    }
}
