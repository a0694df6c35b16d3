/*
 * Holds a document and its metadata: the local and server names, the matter association, type
 * identifiers, revision and version details, and timestamps. The check-in and last-update
 * timestamps are stored in milliseconds and also exposed as display strings built by
 * Utils.GetLocalDateTimeFromMilSeconds. StaffName is cut out of the "~"-separated HdxFilename.
 * Apart from those, each property simply stores and returns a field, and ToString returns
 * Filename, so controls that list these objects display that name.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace GaldeBex
{
    public class HdxFile
    {
        private string _filename;
        private string _fullPath;
        /// <summary>
        /// Set separately from Filename; nothing here keeps the two in step.
        /// </summary>
        private string _hdxFilename;
        /// <summary>
        /// Held as a string rather than a bool, and nothing here restricts its values.
        /// </summary>
        private string _isPrivate;
        private string _staffGuid;
        /// <summary>
        /// Milliseconds; LastUpdateTimestampString converts this value again on every read.
        /// </summary>
        private long _lastUpdateTimestamp;
        private string _associatedMatterName;
        private string _associatedMatterGuid;
        private string _fileDescription;
        private string _attachmentGUID;
        private string _docTypeGUID;
        private string _docSubtypeGUID;
        private string _batesStamp;
        /// <summary>
        /// Milliseconds; CheckinTimestampString converts this value on every read.
        /// </summary>
        private long _checkinTimestamp;
        private string _revisionAttachmentGuid;
        private string _revisionAttachemntName;
        /// <summary>
        /// Has no initializer, so it starts at default(DateTime), which equals DateTime.MinValue,
        /// the same value _startTime is given explicitly.
        /// </summary>
        private DateTime _endTime;

        /// <summary>
        /// Stays DateTime.MinValue until StartTime is assigned, so comparing against it shows
        /// whether a start time was recorded.
        /// </summary>
        private DateTime _startTime = DateTime.MinValue;

        private bool _isTemplate;
        /// <summary>
        /// The getter hands out this same list, so changes a caller makes to it show up here; it is
        /// null until assigned.
        /// </summary>
        private ArrayList _versionList;
        private string _versionDetail;

        public HdxFile()
        {
        }

        public string Filename
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }

        public string StaffName
        {
            get
            {
                // Returns the text between the third and fourth "~" in HdxFilename, so
                // "a~b~c~Staff~d" gives "Staff". With one, three or no separators, or a null name, it
                // throws; with exactly two it returns the text before the first.
                int pos1 = _hdxFilename.IndexOf("~", 0);
                int pos2 = _hdxFilename.IndexOf("~", pos1 + 1);
                int pos3 = _hdxFilename.IndexOf("~", pos2 + 1);
                int pos4 = _hdxFilename.IndexOf("~", pos3 + 1);
                return _hdxFilename.Substring(pos3 + 1, pos4 - pos3 - 1);
            }
        }

        public string FullPath
        {
            get
            {
                return _fullPath;
            }
            set
            {
                _fullPath = value;
            }

        }

        public string HdxFilename
        {
            get
            {
                return _hdxFilename;
            }
            set
            {
                _hdxFilename = value;
            }
        }

        public string IsPrivate
        {
            get
            {
                return _isPrivate;
            }
            set
            {
                _isPrivate = value;
            }
        }

        public string StaffGuid
        {
            get
            {
                return _staffGuid;
            }
            set
            {
                _staffGuid = value;
            }
        }

        public long LastUpdateTimestamp
        {
            get
            {
                return _lastUpdateTimestamp;
            }
            set
            {
                _lastUpdateTimestamp = value;
            }
        }

        public string LastUpdateTimestampString
        {
            get
            {
                // The text is whatever ToString gives for the value that Utils returns, rebuilt on
                // every read.
                return Utils.GetLocalDateTimeFromMilSeconds(_lastUpdateTimestamp).ToString();
            }
        }

        public string AssociatedMatterName
        {
            get
            {
                return _associatedMatterName;
            }
            set
            {
                _associatedMatterName = value;
            }
        }

        public string AssociatedMatterGuid
        {
            get
            {
                return _associatedMatterGuid;
            }
            set
            {
                _associatedMatterGuid = value;
            }
        }

        public string FileDescription
        {
            get
            {
                return _fileDescription;
            }
            set
            {
                // Kept as given; FileUpload escapes it where it goes into the query.
                _fileDescription = value;
            }
        }

        public string AttachmentGUID
        {
            get
            {
                return _attachmentGUID;
            }
            set
            {
                _attachmentGUID = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                _startTime = value;
            }
        }

        public DateTime EndTime
        {
            get
            {
                return _endTime;
            }
            set
            {
                _endTime = value;
            }
        }

        public string DocTypeGUID
        {
            get
            {
                return _docTypeGUID;
            }
            set
            {
                _docTypeGUID = value;
            }
        }

        public string DocSubtypeGUID
        {
            get
            {
                return _docSubtypeGUID;
            }
            set
            {
                _docSubtypeGUID = value;
            }
        }

        public bool IsTemplate
        {
            get
            {
                return _isTemplate;
            }
            set
            {
                _isTemplate = value;
            }
        }

        public ArrayList VersionList
        {
            get
            {
                return _versionList;
            }
            set
            {
                _versionList = value;
            }
        }

        public string BatesStamp
        {
            get
            {
                return _batesStamp;
            }
            set
            {
                _batesStamp = value;
            }
        }

        public long CheckinTimestamp
        {
            get
            {
                return _checkinTimestamp;
            }
            set
            {
                _checkinTimestamp = value;
            }
        }

        public string CheckinTimestampString
        {
            get
            {
                return Utils.GetLocalDateTimeFromMilSeconds(_checkinTimestamp).ToString();
            }
        }

        public string RevisionAttachmentGuid
        {
            get
            {
                return _revisionAttachmentGuid;
            }
            set
            {
                _revisionAttachmentGuid = value;
            }

        }

        public string RevisionAttachemntName
        {
            get
            {
                return _revisionAttachemntName;
            }
            set
            {
                _revisionAttachemntName = value;
            }
        }

        /// <summary>
        /// List and combo box controls use ToString, so they display the plain file name.
        /// </summary>
        public override string ToString()
        {
            return (this.Filename);
        }

        public string VersionDetail
        {
            get
            {
                return (_versionDetail);
            }
        }
    }
}
