/*
 * Plain data holders for the browser: DownloadInfo keeps one download's id, cancel and
 * timeline-insert flags and description, and HubDownloadEventArgs carries a downloaded file path
 * that only its constructor sets.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace CalsaVel.Vegas.Browser
{
    public class DownloadInfo
    {
        public DownloadInfo(string Id)
        {
            uniqueId = Id;
        }

        public bool bCancel = false;
        public bool insertIntoTimeline;
        public string uniqueId = "";
        public string descriptionText = "";
    }

    public class HubDownloadEventArgs
    {
        //Constructor
        public HubDownloadEventArgs(string downloadedFile)
        {
            DownloadedFile = downloadedFile;
        }

        public String DownloadedFile
        {
            get;
            private set;
        }
    }

}
