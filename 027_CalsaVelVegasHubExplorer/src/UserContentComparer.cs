/*
 * Orders UserContent entries by a column name chosen at construction and flips the sign for
 * descending order. The generic and non-generic Compare both end in the same switch, so the
 * comparer also works where only a non-generic IComparer is accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CalsaVel.Vegas.HubExplorer
{
    public class UserContentComparer : IComparer<UserContent>, IComparer
    {
        /// <summary>
        /// Windows shell natural-order comparison: digit runs compare as numbers, so "clip2" sorts
        /// before "clip10".
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(String x, String y);

        public UserContentComparer(String sortby, ListSortDirection dir)
        {
            SortBy = sortby;
            Direction = dir;
        }

        public String SortBy { get; set; }

        public ListSortDirection Direction { get; set; }

        public int Compare(UserContent x, UserContent y)
        {
            int result = 0;
            try
            {
                switch (SortBy)
                {
                    case "Name":
                    // An unknown or null SortBy falls back to name order.
                    default:
                        result = StrCmpLogicalW(x.Name, y.Name);
                        break;
                    case "UploadDate":
                        result = x.UploadDate.CompareTo(y.UploadDate);
                        break;
                    case "CreationDate":
                        result = x.CreationDate.CompareTo(y.CreationDate);
                        break;
                    case "Size":
                        result = x.Size.CompareTo(y.Size);
                        break;
                    case "MimeType":
                        // Case-insensitive.
                        result = String.Compare(x.MimeType, y.MimeType, true);
                        break;
                    case "Type":
                        result = x.Type.CompareTo(y.Type);
                        break;
                }
            }
            catch
            {
            }

            // An exception in the switch, such as a null entry, leaves result at 0, so that pair
            // counts as equal. Negating 0 keeps it 0.
            if (Direction == ListSortDirection.Descending)
                result = -result;

            return result;
        }

        public int Compare(object x, object y)
        {
            var userContent = x as UserContent;
            var other = y as UserContent;
            if (userContent != null && other != null)
            {
                return Compare(userContent, other);
            }
            // Returns 0 (equal) when either argument is null or not a UserContent.
            return 0;
        }
    }
}
