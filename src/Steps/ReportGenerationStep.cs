/*
 * When reporting is enabled, turns the linker's dependency trace into a browsable HTML page and
 * lists the attribute types left in each linked assembly. WriteHtmlReport decompresses the trace
 * if it is gzipped and writes the page into the output directory. The page itself loads the trace
 * by file name only when it is opened. WriteAttributeLog then writes KeptAttributes.log into the
 * same directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using NiceIO;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class ReportGenerationStep : BaseUnityStep
    {
        /// <summary>
        /// Shared report file names. For example, CompressedReportFileName is linkreport.xml.gz and
        /// DecompressedReportFileName is linkreport.xml.
        /// </summary>
        public const string ReportFileNameNoExtension = "linkreport";
        public const string CompressedReportFileName = ReportFileNameNoExtension + ".xml.gz";
        public const string DecompressedReportFileName = ReportFileNameNoExtension + ".xml";
        public const string HtmlReportFileName = ReportFileNameNoExtension + ".html";

        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;

            WriteHtmlReport();
            // Runs after the HTML step, so if the compressed trace is missing the
            // FileNotFoundException stops the attribute log from being written.
            WriteAttributeLog();
        }

        void WriteAttributeLog()
        {
            // StreamWriter truncates an existing file, so the log holds only the latest run.
            var keptAttributesPath = Context.OutputDirectory.ToNPath().Combine("KeptAttributes.log");
            using (var writer = new StreamWriter(keptAttributesPath))
            {
                foreach (var assembly in Context.GetAssemblies())
                {
                    // We're only interested in knowing the final state of the assemblies we modified
                    if (Context.Annotations.GetAction(assembly) != AssemblyAction.Link)
                        continue;

                    writer.WriteLine("----------------------------");
                    writer.WriteLine(assembly.Name.Name);
                    writer.WriteLine("----------------------------");

                    // Lists every type the IsAttribute check accepts, as the assembly stands after
                    // linking, in the order AllDefinedTypes returns them.
                    var remainingAttributes = assembly.AllDefinedTypes().Where(t => t.IsAttribute()).ToArray();
                    if (remainingAttributes.Length == 0)
                    {
                        writer.WriteLine("No attributes remaining");
                    }
                    else
                    {
                        foreach (var attribute in remainingAttributes)
                        {
                            writer.WriteLine(attribute.FullName);
                        }
                    }
                }
            }
        }

        void WriteHtmlReport()
        {
            // The trace path comes from the tracer and need not be compressed; without a .gz
            // extension the file is handed to the page unchanged.
            NPath compressedReport = Tracer.DependenciesFileName.ToNPath();
            NPath decompressedReport = compressedReport;

            if (Path.GetExtension(compressedReport) == ".gz")
            {
                // Dropping only the last extension puts the output beside the input, for example
                // dir/linkreport.xml.gz becomes dir/linkreport.xml.
                decompressedReport = compressedReport.Parent.Combine(compressedReport.FileNameWithoutExtension);
                if (!File.Exists(compressedReport))
                    throw new FileNotFoundException(string.Format("Expected the compressed report file to exist at {0}", compressedReport));
                // The whole trace is read into memory with ReadToEnd and written out as text,
                // replacing any earlier decompressed copy.
                using (FileStream fileToDecompress = File.OpenRead(compressedReport.ToString()))
                using (GZipStream decompressionStream = new GZipStream(fileToDecompress, CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(decompressionStream))
                using (StreamWriter writer = new StreamWriter(decompressedReport.ToString()))
                    writer.Write(reader.ReadToEnd());
            }

            // Only the bare file name is passed on, so the page fetches the trace relative to its
            // own location; the trace must sit beside the HTML to load.
            WriteHtmlTo(Path.Combine(Context.OutputDirectory, HtmlReportFileName), decompressedReport.FileName);
        }

        /// <summary>
        /// Writes a single page that pulls jQuery, jQuery UI and vis from public CDNs. On load it
        /// fetches the XML trace and reads every edge element: b is recorded as used by e, and e as
        /// required by b. Both are kept in sets, so repeated edges collapse. Size elements attach a
        /// code size to a node name, which labelFor appends in parentheses. The search box
        /// autocompletes over all node names, offers at most 20 matches, and picking one draws that
        /// node.
        /// </summary>
        static void WriteHtmlTo(string outputPath, string reportFileName)
        {
            // ShowDeps puts the chosen node at id 0 and two hidden anchors at ids 1 and 2. It lays
            // users out above and requirements below; users drawn in the darker red have no users
            // of their own. Only the first 40 node entries are drawn, and users are pushed first,
            // so at most 37 neighbours appear and requirements are the ones dropped.
            // Double-clicking redraws around that node. The URL fragment holds the current node
            // name, and a 100 ms poll redraws when the fragment changes.
            using (var writer = new StreamWriter(outputPath))
            {
                //language=HTML
                writer.Write(@"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {
        width: 100%;
        height: calc(100% - 20px);
      }
      #searchNode {
        width: 400px;
      }
      html, body{
        height:100%;
        overflow:hidden;
      }
    </style>
    <script>
      usedBy = {};
      requires = {};
      allNodes = new Set();
      sizes = {};
      $.get(""" + reportFileName + @""",function(data){
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({
          source: function(request, response) {
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          },
          select: function(e, ui) {
            ShowDeps(ui.item.value);
          }
        });
      });
      function labelFor(label)
      {
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }
      function ShowDeps(nodeName)
      {
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {background:'#9090ff', border:'#000000'}});
        nodes.push({id: index++, y: -200, hidden: true});
        nodes.push({id: index++, y: 200, hidden: true});
        if (typeof usedBy[nodeName] !== 'undefined')
        {
          for(let u of usedBy[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'from'});
            edges.push({from: 1, to: index, hidden: true});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#ff9090', border:'#000000'}});
            else
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#c05050', border:'#000000'}});
          }
        }
        if (typeof requires[nodeName] !== 'undefined')
        {
          for(let u of requires[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'to'});
            edges.push({from: 2, to: index, hidden: true});
            nodes.push({id: index++, label: labelFor(u), nodeName: u, y: 200, color: {background:'#90ff90', border:'#000000'}});
          }
        }
        var container = document.getElementById('mygraph');
        var data = {
          nodes: nodes.slice(0, 40),
          edges: edges
        };
        var options = {
          nodes: {
              shape: 'box',
              shadow:true
          },
          edges: {
            shadow:true
          }
        };
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        });
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }
      var hash = window.location.hash;
      setInterval(function(){
          if (window.location.hash != hash) {
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }
      }, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>");
            }
        }
    }
}
