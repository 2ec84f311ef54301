/*
 * xUnit tests for sparql covering file loading and triple counts, queries against a loaded file
 * and an HTTP endpoint in several formats, the raw-JSON fallback, an unreachable endpoint, and
 * StaticClass.DoStupid880. Each query selects title values, and AssertTitles checks the output for
 * two expected titles. The endpoint tests need a SPARQL service at the loopback address on port
 * 8890 that holds those titles. data.ttl must sit in the test output directory.
 */
using System;
using System.IO;
using melinked_data;
using Xunit;

namespace melinked_data.tests
{
    public class sparqlTests
    {
        private const string SELECT = "SELECT ?t WHERE { ?b <http://example.org/ns#title> ?t }";
        private static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.ttl");
        private static readonly Uri Endpoint = new Uri("http://127.0.0.1:8890/sparql");

        [Fact]
        public void LoadCountsTriplesAndAFailedReloadKeepsTheGraph()
        {
            sparql s = new sparql();
            // Copying to a unique temp file lets the test overwrite and delete it without touching
            // the shared data file.
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ttl");
            File.Copy(DataFile, tmp);
            Assert.True(s.LoadLocalTripleStore(tmp));
            Assert.Equal(4, s.TripleCount(tmp));

            File.WriteAllText(tmp, "this is not turtle .");
            // A failed reload must return false and set LastError, while the count stays 4, so the
            // earlier graph is kept.
            Assert.False(s.LoadLocalTripleStore(tmp));
            Assert.NotEqual("", s.LastError);
            Assert.Equal(4, s.TripleCount(tmp));

            File.Delete(tmp);
            // Clearing LastError first proves that the missing-file load below sets it afresh.
            s.LastError = "";
            Assert.False(s.LoadLocalTripleStore(tmp));
            Assert.NotEqual("", s.LastError);
            Assert.Equal(4, s.TripleCount(tmp));
            // Counts are kept per path: DataFile was never loaded into this instance, so it
            // reports 0.
            Assert.Equal(0, s.TripleCount(DataFile));
        }

        [Theory]
        [InlineData(sparql.RESULT_FORMATS.json)]
        [InlineData(sparql.RESULT_FORMATS.csv)]
        [InlineData(sparql.RESULT_FORMATS.rdfxml)]
        [InlineData(sparql.RESULT_FORMATS.xml)]
        public void QueryLoadedFile(sparql.RESULT_FORMATS f)
        {
            sparql s = new sparql();
            Assert.True(s.LoadLocalTripleStore(DataFile));
            AssertTitles(s.SqarqlRequest(new Uri(DataFile), SELECT, f).Item1);
        }

        [Fact]
        public void QueryLoadedFileGivesNothingWithoutGraphWriterOrResultSet()
        {
            sparql s = new sparql();
            Assert.Equal("", s.SqarqlRequest(new Uri(DataFile), SELECT, sparql.RESULT_FORMATS.json).Item1);
            Assert.True(s.LoadLocalTripleStore(DataFile));
            // A SELECT asked for in turtle yields an empty result without setting LastError.
            Assert.Equal("", s.SqarqlRequest(new Uri(DataFile), SELECT, sparql.RESULT_FORMATS.turtle).Item1);
            Assert.Equal("", s.LastError);
            // A CONSTRUCT asked for in json also yields empty, but this time LastError must be
            // set.
            Assert.Equal("", s.SqarqlRequest(new Uri(DataFile), "CONSTRUCT { ?b ?p ?o } WHERE { ?b ?p ?o }", sparql.RESULT_FORMATS.json).Item1);
            Assert.NotEqual("", s.LastError);
        }

        [Theory]
        [InlineData(sparql.RESULT_FORMATS.json)]
        [InlineData(sparql.RESULT_FORMATS.csv)]
        [InlineData(sparql.RESULT_FORMATS.rdfxml)]
        [InlineData(sparql.RESULT_FORMATS.xml)]
        public void QueryEndpoint(sparql.RESULT_FORMATS f)
        {
            AssertTitles(new sparql().SqarqlRequest(Endpoint, SELECT, f).Item1);
        }

        [Fact]
        public void QueryEndpointWithoutWriterGivesRawJson()
        {
            // For the endpoint, a format with no writer falls back to the raw response: Item2 is
            // true, Item3 holds the JSON bindings, and Item4 reports json.
            Tuple<string, bool, string, sparql.RESULT_FORMATS> r = new sparql().SqarqlRequest(Endpoint, SELECT, sparql.RESULT_FORMATS.turtle);
            Assert.Equal("", r.Item1);
            Assert.True(r.Item2);
            Assert.Contains("\"bindings\"", r.Item3);
            AssertTitles(r.Item3);
            Assert.Equal(sparql.RESULT_FORMATS.json, r.Item4);
        }

        [Fact]
        public void QueryEndpointThatDoesNotAnswer()
        {
            // Port 1 is expected to refuse the connection, so every tuple item stays empty or
            // false.
            Tuple<string, bool, string, sparql.RESULT_FORMATS> r = new sparql().SqarqlRequest(new Uri("http://127.0.0.1:1/sparql"), SELECT, sparql.RESULT_FORMATS.json);
            Assert.Equal("", r.Item1);
            Assert.False(r.Item2);
            Assert.Equal("", r.Item3);
        }

        [Theory]
        [InlineData("=880  00$6245-01$aTitle", true)]
        [InlineData("=245  10$6880-01$a=880 Title", true)]
        [InlineData("=245  10$aTitle", false)]
        public void DoStupid880(string line, bool expected)
        {
            Assert.Equal(expected, StaticClass.DoStupid880(line));
        }

        /// <summary>
        /// Only substrings are checked, so the same assertion works for json, csv and xml output
        /// alike.
        /// </summary>
        private static void AssertTitles(string result)
        {
            Assert.Contains("Moby Dick", result);
            Assert.Contains("Walden", result);
        }
    }
}
