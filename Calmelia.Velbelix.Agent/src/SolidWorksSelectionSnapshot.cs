/*
 * Holds one capture of the selection: the document title, the capture time in UTC, an optional
 * error message, and the selected items. The constructor fills CapturedAtUtc with round-trip "o"
 * text and creates Items, which therefore is never null. HasSelection depends only on Items, so an
 * error-only snapshot reports no selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksSelectionSnapshot
    {
        public string DocumentTitle { get; set; }

        public string CapturedAtUtc { get; set; }

        public string ErrorMessage { get; set; }

        public List<SolidWorksSelectionItem> Items { get; private set; }

        public bool HasSelection
        {
            get { return Items.Count > 0; }
        }

        public SolidWorksSelectionSnapshot()
        {
            Items = new List<SolidWorksSelectionItem>();
            CapturedAtUtc = DateTime.UtcNow.ToString(
                "o",
                CultureInfo.InvariantCulture);
        }
    }
}
