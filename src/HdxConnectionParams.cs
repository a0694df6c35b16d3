/*
 * Static connection settings shared by every request the data bus sends: the profile, site-derived
 * instance, mobile and session identifiers, and the endpoint address. Setting HdxSiteID rebuilds
 * HdxIIDValue, and setting HdxMobileId appends a timestamp, so each assignment yields a new value.
 * HdxSessionId is overwritten from the header of each reply the bus decomposes.
 */
using System;
using System.Timers;
using System.Windows.Forms;

namespace GaldeBex
{
    class HdxConnectionParams
    {
        public static readonly string HDXOWN = "HDX_REST_API";

        /// <summary>
        /// Null until HdxSiteID is assigned, because the site field's initializer bypasses the
        /// setter.
        /// </summary>
        private static string _hdxIIDValue;

        private static string _hdxProfileId;

        private const string HDIROOT = "SRB";

        private static string _hdxSiteID = "527407651";
        public static string HdxSiteID
        {
            get
            {
                return _hdxSiteID;
            }
            set
            {
                _hdxSiteID = value;
                // Example: site "100" set at 1,700,000,000,000 ms gives "1001700000000000".
                _hdxIIDValue = _hdxSiteID + GetCurrentDateTimeInMilSeconds().ToString();
            }
        }

        private static string _hdxMobileId = "701562547";
        public static string HdxMobileId
        {
            get
            {
                return _hdxMobileId;
            }
            set
            {
                _hdxMobileId = value;
                // The suffix is added to the newly assigned value, so repeated sets do not stack
                // timestamps.
                _hdxMobileId += GetCurrentDateTimeInMilSeconds().ToString();
            }
        }

        public static string HdxIIDValue
        {
            get
            {
                return _hdxIIDValue;
            }
        }

        public static string HdxProfileId
        {
            get
            {
                return _hdxProfileId;
            }
            set
            {
                _hdxProfileId = value;
            }
        }

        private static string _hdxSessionId = "";
        public static string HdxSessionId
        {
            get
            {
                return _hdxSessionId;
            }
            set
            {
                _hdxSessionId = value;
            }
        }

        private static string _hdxURL;
        public static string HdxURL
        {
            get
            {
                return _hdxURL;
            }
            set
            {
                // Keeps the text before the last "/esq" and appends "/SRB", so "h/app/esq/x"
                // becomes "h/app/SRB"; a value without "/esq" makes Substring throw.
                int index = value.LastIndexOf("/esq");
                _hdxURL = value.Substring(0, index) + "/SRB";
            }
        }

        private static long GetCurrentDateTimeInMilSeconds()
        {
            // The epoch is taken as local time, so the count is shifted by the local time zone's
            // offset from UTC.
            DateTime dt0 = new DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Local);
            DateTime dt1 = DateTime.Now;
            TimeSpan ts = dt1.Subtract(dt0);
            return (long)(ts.TotalMilliseconds);
        }
    }
}
