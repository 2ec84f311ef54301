/*
 * Runs one SPARQL query from the command line and prints the result. The first argument is a file
 * path or an endpoint URL, the second is the query, and an optional third names the result format,
 * which defaults to json. An existing file is loaded into the local store and its triple count is
 * printed. The file's full path then becomes the query source; any other first argument is taken
 * as the endpoint URI itself.
 */
using System;
using System.IO;
using melinked_data;

namespace example
{
    /// <summary>
    /// Plays a caller's part: loads an RDF file or names a SPARQL endpoint, runs one query and
    /// prints what comes back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example.exe FILE|ENDPOINT-URL QUERY [json|csv|rdfxml|xml|turtle|ntriple]");
                return 1;
            }
            sparql.RESULT_FORMATS f = sparql.RESULT_FORMATS.json;
            if (args.Length > 2)
            {
                // Enum.Parse here is case-sensitive and throws ArgumentException for an unknown
                // name, so "JSON" fails while "json" works.
                f = (sparql.RESULT_FORMATS)Enum.Parse(typeof(sparql.RESULT_FORMATS), args[2]);
            }

            sparql s = new sparql();
            Uri source;
            if (File.Exists(args[0]))
            {
                // The same full path is used to load, to count and to build the Uri, so all three
                // name the file identically.
                string sFullPath = Path.GetFullPath(args[0]);
                if (!s.LoadLocalTripleStore(sFullPath))
                {
                    Console.Error.WriteLine(s.LastError);
                    return 1;
                }
                Console.WriteLine("triples: " + s.TripleCount(sFullPath));
                source = new Uri(sFullPath);
            }
            else
            {
                // A string that is neither an existing file nor an absolute URI makes this
                // constructor throw UriFormatException.
                source = new Uri(args[0]);
            }

            Tuple<string, bool, string, sparql.RESULT_FORMATS> _ret = s.SqarqlRequest(source, args[1], f);
            Console.WriteLine(_ret.Item1);
            if (_ret.Item2)
            {
                Console.WriteLine("raw " + _ret.Item4 + " body:");
                Console.WriteLine(_ret.Item3);
            }
            // The run counts as failed only if nothing was printed, no raw body came back, and
            // LastError is set. An empty result with an empty LastError still exits 0.
            if (string.IsNullOrEmpty(_ret.Item1) && !_ret.Item2 && !string.IsNullOrEmpty(s.LastError))
            {
                Console.Error.WriteLine(s.LastError);
                return 1;
            }
            return 0;
        }
    }
}
