/*
 * Holds a web setting as a plain flag and URL string, which the hasUrl and url properties read and
 * write directly, storing values as given.
 */
namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Web configuration settings: whether a URL is offered, and the URL.
    /// </summary>
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        /// <summary>
        /// Starts true, so a new instance reports a URL as offered even before any URL is set.
        /// </summary>
        private bool urlEnabled = true;
        /// <summary>
        /// Starts empty rather than null, though the url setter can still store null.
        /// </summary>
        private string urlValue = string.Empty;

        public bool hasUrl
        {
            get
            {
                return urlEnabled;
            }
            set
            {
                urlEnabled = value;
            }
        }

        public string url
        {
            get
            {
                return urlValue;
            }
            set
            {
                urlValue = value;
            }
        }
    }
}
