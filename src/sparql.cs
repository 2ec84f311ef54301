/*
 * Runs a SPARQL query against either a remote endpoint or a graph cached from a local file, and
 * returns the results as text. A local graph must first be loaded into the cache, keyed by the
 * file name string, before a file URI can find it. Each request makes one temp file, has a
 * dotNetRDF writer save the result set there, reads it back and deletes it. For remote queries, an
 * empty or failed result falls back to a plain HTTP GET whose unparsed body is returned
 * separately. Errors are not thrown to the caller; their text goes to LastError and an empty tuple
 * comes back.
 */
using System;
using VDS.RDF.Query;
using VDS.RDF;
using System.Collections;
using VDS.RDF.Writing;
using System.Web.Util;
using VDS.RDF.Writing.Formatting;

using System.IO;
using System.Net;

using Newtonsoft.Json;

namespace melinked_data
{
    public class sparql
    {
        /// <summary>
        /// Only failures write this, so a later success leaves the earlier message in place.
        /// </summary>
        private string _pError = "";
        public string LastError
        {
            get { return _pError; }
            set { _pError = value; }
        }

        /// <summary>
        /// Only json, csv, rdfxml and xml have a writer case; turtle, ntriple and none leave the
        /// serialized text empty.
        /// </summary>
        public enum RESULT_FORMATS
        {
            none = -1, json=0,
            turtle=1,
            rdfxml=2,
            ntriple=3,
            csv=4,
            xml=5
        }

        /// <summary>
        /// Maps the file name string exactly as passed to LoadLocalTripleStore to its parsed
        /// IGraph.
        /// </summary>
        private Hashtable _pLoadedTripleStores = new Hashtable();
        /// <summary>
        /// Returns 0 both for a name never loaded and for an empty graph, so 0 does not tell the
        /// two apart.
        /// </summary>
        public int TripleCount(string sfilename)
        {
            if (_pLoadedTripleStores.ContainsKey(sfilename))
            {
                return ((IGraph)_pLoadedTripleStores[sfilename]).Triples.Count;
            }
            return 0;
        }
        /// <summary>
        /// The cache is touched only after parsing succeeds, so a failed reload keeps the earlier
        /// graph for that name; a successful one replaces it.
        /// </summary>
        public bool LoadLocalTripleStore(string sfilename)
        {
            try
            {
                IGraph g = new Graph();
                g.LoadFromFile(sfilename);
                if (!_pLoadedTripleStores.ContainsKey(sfilename))
                {
                    _pLoadedTripleStores.Add(sfilename, g);
                }
                else
                {
                    _pLoadedTripleStores[sfilename] = g;
                }
                return true;
            }
            catch (Exception ex)
            {
                this.LastError = ex.ToString();
                return false;
            }
        }
        /// <summary>
        /// Item1 is writer output, Item2 says whether the raw HTTP fallback ran, Item3 is that raw
        /// body and Item4 its format; a file URI goes to the cache, any other URI to a remote
        /// endpoint.
        /// </summary>
        public Tuple< string, bool, string, sparql.RESULT_FORMATS> SqarqlRequest(Uri uri, string query, RESULT_FORMATS f)
        {
            // GetTempFileName creates an empty file on disk, which every branch below deletes
            // before returning.
            string sLocalTempFile = Path.GetTempFileName();
            Tuple<string, bool, string, sparql.RESULT_FORMATS> _ret = new Tuple<string, bool, string, sparql.RESULT_FORMATS>("", false, "", sparql.RESULT_FORMATS.none);
            if (!uri.IsFile)
            {
                VDS.RDF.Query.SparqlRemoteEndpoint endpoint = null;
                try
                {
                    // This sets the encoder for the whole process, not just this request.
                    HttpEncoder.Current = HttpEncoder.Default;
                    endpoint = new SparqlRemoteEndpoint(uri);
                    _ret = ResolveEndpoint(endpoint, query, f, sLocalTempFile);
                    DeleteFile(sLocalTempFile);
                    return _ret;
                }
                catch (Exception ex)
                {
                    // On retry, xml and json keep their format with the matching Accept header;
                    // any other format, e.g. csv, is switched to xml for this call.
                    if (f==RESULT_FORMATS.xml)
                    {
                        endpoint.ResultsAcceptHeader = "application/sparql-results+xml";
                    }
                    else if (f == RESULT_FORMATS.json)
                    {
                        endpoint.ResultsAcceptHeader = "application/sparql-results+json";
                    }
                    else
                    {
                        f = RESULT_FORMATS.xml;
                        endpoint.ResultsAcceptHeader = "application/sparql-results+xml";
                    }
                    try
                    {
                        _ret = ResolveEndpoint(endpoint, query, f, sLocalTempFile);
                        DeleteFile(sLocalTempFile);
                        return _ret;

                    }
                    catch 
                    {
                        // The exception recorded is the first one, not the retry's.
                        this.LastError = ex.ToString();
                        DeleteFile(sLocalTempFile);
                        return _ret;
                    }


                 }
            }
            else
            {
                try
                {
                    _ret = ResolveLocalFile(uri.LocalPath, query, f, sLocalTempFile);
                    DeleteFile(sLocalTempFile);
                    return _ret;
                }
                catch
                {
                    DeleteFile(sLocalTempFile);
                    return _ret;
                }
            }
        }

        /// <summary>
        /// There is no fallback here, so Item2 stays false and Item4 stays none. A query whose
        /// result is not a SparqlResultSet fails the cast, which is caught and recorded.
        /// </summary>
        private Tuple< string, bool, string, sparql.RESULT_FORMATS> ResolveLocalFile(string sfilename, string query, RESULT_FORMATS f, string _localtmp)
        {
            string sRet = "";
            string sRetAlt = "";
            bool hasAlt = false;
            sparql.RESULT_FORMATS altF = sparql.RESULT_FORMATS.none;
            

            if (_pLoadedTripleStores.ContainsKey(sfilename))
            {
                try
                {
                    VDS.RDF.Query.SparqlResultSet _ret = (SparqlResultSet)((IGraph)_pLoadedTripleStores[sfilename]).ExecuteQuery(query);
                    switch (f)
                    {
                        case RESULT_FORMATS.json:
                            SparqlJsonWriter jwriter = new SparqlJsonWriter();
                            // The writer fills the temp file and it is read back whole; the same
                            // path is reused, so each save overwrites the last.
                            jwriter.Save(_ret, _localtmp);
                            sRet = System.IO.File.ReadAllText(_localtmp);
                            break;
                        case RESULT_FORMATS.csv:
                            SparqlCsvWriter cwriter = new SparqlCsvWriter();
                            cwriter.Save(_ret, _localtmp);
                            sRet = System.IO.File.ReadAllText(_localtmp);
                            break;
                        case RESULT_FORMATS.rdfxml:
                            SparqlRdfWriter rwriter = new SparqlRdfWriter();
                            rwriter.Save(_ret, _localtmp);
                            sRet = System.IO.File.ReadAllText(_localtmp);
                            break;
                        case RESULT_FORMATS.xml:
                            SparqlXmlWriter xwriter = new SparqlXmlWriter();
                            xwriter.Save(_ret, _localtmp);
                            sRet = System.IO.File.ReadAllText(_localtmp);
                            break;

                    }
                                       
                }
                catch (Exception ex)
                {
                    this.LastError = ex.ToString();
                }
            }
            return new Tuple<string, bool, string, sparql.RESULT_FORMATS>(sRet, hasAlt, sRetAlt, altF);
        }

        private Tuple< string, bool, string, RESULT_FORMATS> ResolveEndpoint(SparqlRemoteEndpoint endpoint, string query, RESULT_FORMATS f, string _localtmp)
        {
            string sRet = "";
            string sRetAlt = "";
            bool hasAlt = false;
            sparql.RESULT_FORMATS altF = RESULT_FORMATS.none;

            try
            {
                // Exceptions from the query or from any writer jump to the outer catch, which
                // tries the HTTP fallback.
                VDS.RDF.Query.SparqlResultSet _ret = endpoint.QueryWithResultSet(query);
                switch (f)
                {
                    case RESULT_FORMATS.json:
                        SparqlJsonWriter jwriter = new SparqlJsonWriter();
                        jwriter.Save(_ret, _localtmp);
                        sRet = System.IO.File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.csv:
                        SparqlCsvWriter cwriter = new SparqlCsvWriter();
                        cwriter.Save(_ret, _localtmp);
                        sRet = System.IO.File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.rdfxml:
                        SparqlRdfWriter rwriter = new SparqlRdfWriter();
                        rwriter.Save(_ret, _localtmp);
                        sRet = System.IO.File.ReadAllText(_localtmp);
                        break;
                    case RESULT_FORMATS.xml:
                        SparqlXmlWriter xwriter = new SparqlXmlWriter();
                        xwriter.Save(_ret, _localtmp);
                        sRet = System.IO.File.ReadAllText(_localtmp);
                        break;

                }
                // Empty text also covers formats without a writer case. Example: f = turtle leaves
                // sRet "", so a GET runs asking for json and Item4 comes back as json.
                if (string.IsNullOrEmpty( sRet ))
                {
                    try
                    {
                        // The query travels percent-encoded in the query parameter of a GET, e.g.
                        // "ASK {}" becomes ASK%20%7B%7D.
                        System.Net.HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(endpoint.Uri.OriginalString + "?query=" + Uri.EscapeDataString(query));
                        // Only xml keeps its own media type; every other format, including csv and
                        // rdfxml, asks for json and reports json.
                        switch (f)
                        {
                            case RESULT_FORMATS.xml:
                                request.Accept = "application/sparql-results+xml";
                                altF = RESULT_FORMATS.xml;
                                break;
                            default:
                                altF = RESULT_FORMATS.json;
                                request.Accept = "application/sparql-results+json";
                                break;
                        }

                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (System.IO.Stream responseStream = response.GetResponseStream())
                        using (System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream))
                        {
                            // The body is passed back unparsed in Item3 while Item1 stays "", so
                            // callers must check Item2 to find the data.
                            sRetAlt = readStream.ReadToEnd();
                            hasAlt = true;
                        }
                    }
                    catch (Exception exalt)
                    {
                        // Clearing all fields makes a failed fallback look the same as no result
                        // at all to the caller; LastError tells why.
                        this.LastError = exalt.ToString();
                        sRet = "";
                        sRetAlt = "";
                        hasAlt = false;
                        altF = RESULT_FORMATS.none;
                    }
                }
            }
            catch (Exception ex)
            {
                // Same GET fallback as above, reached when the library query or a writer threw.
                try
                {
                    System.Net.HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(endpoint.Uri.OriginalString+"?query="+Uri.EscapeDataString(query));
                    switch (f)
                    {
                        case RESULT_FORMATS.xml:
                            request.Accept = "application/sparql-results+xml";
                            altF = RESULT_FORMATS.xml;
                            break;
                        default:
                            altF = RESULT_FORMATS.json;
                            request.Accept = "application/sparql-results+json";
                            break;
                    }

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (System.IO.Stream responseStream = response.GetResponseStream())
                    using (System.IO.StreamReader readStream = new System.IO.StreamReader(responseStream))
                    {
                        sRetAlt = readStream.ReadToEnd();
                        hasAlt = true;
                    }
                }
                catch
                {
                    // The first exception is recorded, not the one from the fallback.
                    this.LastError = ex.ToString();
                    // Clearing every item makes the caller see the same empty tuple as for no
                    // result.
                    sRet = "";
                    sRetAlt = "";
                    hasAlt = false;
                    altF = RESULT_FORMATS.none;
                }
            }
            return new Tuple<string, bool, string, RESULT_FORMATS>(sRet, hasAlt, sRetAlt, altF);
        }

        /// <summary>
        /// A missing file is skipped and delete errors are swallowed, so cleanup never throws into
        /// the caller's return path.
        /// </summary>
        private void DeleteFile(string s)
        {
            if (System.IO.File.Exists(s))
            {
                try
                {
                    System.IO.File.Delete(s);
                }
                catch{ }
            }
        }

    }
}
