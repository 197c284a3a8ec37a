/*
 * Sparse, position-addressed row of arbitrary cell values, kept in an ArrayList whose gaps are
 * filled with empty strings.
 */
using System;
using System.Linq;
using System.Collections;

namespace SolvoZo.Betta.Data
{
    [Serializable]
    public class MeasurementRow
    {
        private ArrayList content;
        public MeasurementRow()
        {
            this.content = new ArrayList();
        }
        /// <summary>
        /// Pads with "" up to pos, then stores the value: on an empty row, Add(3, x) gives ["", "",
        /// "", x] and a Count of 4.
        /// </summary>
        public void Add(int pos, object val)
        {
            while (pos >= content.Count)
                content.Add("");

            content[pos] = val;
        }
        public int Count
        {
            get { return content.Count; }
        }

        /// <summary>
        /// Out-of-range reads return null and out-of-range writes are silently dropped; only Add
        /// grows the row.
        /// </summary>
        public object this[int index]
        {
            get
            {
                if (content.Count > index)
                    return content[index];

                return null;
            }
            set
            {
                if (content.Count > index)
                    content[index] = value;
            }
        }
    }
}
