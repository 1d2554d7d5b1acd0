/*
 * Turns a list of STL paths into input/output job pairs for conversion to STEP, and starts the
 * Windows Forms app. Inputs are normalised, deduplicated and sorted, and their shared parent
 * folder is found. Each output path is then derived in one of three ways and checked for
 * collisions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace StlToStep
{
    internal class OutputJob { public string Input; public string Output; }
    internal static class OutputPlanner
    {
        public static List<OutputJob> Plan(IEnumerable<string> paths, string output)
        {
            List<string> inputs=new List<string>();HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Inputs that are missing or not .stl throw. Duplicates that differ only in case are
            // dropped quietly.
            foreach(string p0 in paths){string p=Path.GetFullPath(p0);if(!File.Exists(p)||!p.EndsWith(".stl",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Geen bestaand STL-bestand: "+p0);if(seen.Add(p))inputs.Add(p);}if(inputs.Count==0)throw new ArgumentException("Geen STL-bestand opgegeven.");
            // Climbs from the first input's folder until every input lies under it. For
            // C:\a\b\x.stl and C:\a\c\y.stl this gives C:\a. Inputs on different drives leave root
            // null.
            inputs.Sort(StringComparer.OrdinalIgnoreCase);string root=Path.GetDirectoryName(inputs[0]);foreach(string p in inputs)while(root!=null&&!p.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))root=Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // An output that is not an existing folder and ends in .step or .stp is one exact
            // target file.
            bool exactOutput=output!=null&&!Directory.Exists(output)&&(output.EndsWith(".step",StringComparison.OrdinalIgnoreCase)||output.EndsWith(".stp",StringComparison.OrdinalIgnoreCase));if(exactOutput&&inputs.Count!=1)throw new ArgumentException("Een uitvoerbestand kan maar bij een invoerbestand.");var jobs=new List<OutputJob>();var claimed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string result;
            // With a folder output, C:\a\b\x.stl and output D:\out give D:\out\b\x.step. A result
            // that equals an input or an earlier result throws.
            foreach(string p in inputs){if(exactOutput)result=Path.GetFullPath(output);else if(output==null)result=Path.ChangeExtension(p,".step");else{if(root==null)throw new ArgumentException("Invoer op verschillende stations: converteer per station.");string rel=p.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);result=Path.GetFullPath(Path.Combine(output,Path.ChangeExtension(rel,".step")));}if(seen.Contains(result)||!claimed.Add(result))throw new ArgumentException("Botsende uitvoerpaden: "+result);jobs.Add(new OutputJob{Input=p,Output=result});}return jobs;
        }
    }
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args, null));
        }
    }
}
