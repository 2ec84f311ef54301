/*
 * Keeps process-wide settings in static fields, so a value set by one caller is seen by every
 * other; the flags start false and the normalization form starts as FormKD.
 */
using Newtonsoft.Json;
using System;
using System.Web.Util;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Writing;

namespace melinked_data
{
    public class StaticClass
    {
        public static bool bForceNormalization = false;
        public static System.Text.NormalizationForm UseNormalization = System.Text.NormalizationForm.FormKD;

        /// <summary>
        /// True when "=880" occurs anywhere in s, e.g. "a=880b"; a null s throws instead of
        /// returning false.
        /// </summary>
        public static bool DoStupid880(string s)
        {
            if (s.IndexOf("=880") > -1)
            {
                return true;
            }
            return false;
        }

        private static bool pIsMARC21 = false;
        public static bool IsMARC21Format
        {
            get { return pIsMARC21; }
            set { pIsMARC21 = value; }
        }

        private static bool p880SpecialRules = false;
        public static bool g880SpecialRules
        {
            get { return p880SpecialRules; }
            set { p880SpecialRules = value; }
        }
    }
}
