// Stand-in for the data library's converter: copies a repository's cases into a new file whose
// type its extension names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CSPro.Util;

namespace CSPro.Data
{
    public class RepositoryConverter
    {
        private int convertedCaseCount;
        private int totalCaseCount;

        /// <summary>
        /// Copies the source's cases that are not deleted, in position order, skipping a case whose
        /// key was already written. Reads the cases through the source, so its OnWarning reports
        /// the lines that are left out. A cancelled conversion sets the total to -1.
        /// </summary>
        public void Convert(DataRepository source, ConnectionString destination, IProgress<float> percent, CancellationToken cancellationToken)
        {
            convertedCaseCount = 0;
            totalCaseCount = 0;

            var casetainers = source.Casetainers.Where(c => !c.Deleted).ToList();
            var writtenKeys = new HashSet<string>();
            var repository = new DataRepository();
            repository.CreateForReadingAndWriting(source.Dictionary, destination);

            try
            {
                foreach (var casetainer in casetainers)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        totalCaseCount = -1;
                        return;
                    }

                    string[] lines = source.ReadCasetainer(casetainer.Position);

                    if (writtenKeys.Add(casetainer.Key))
                    {
                        repository.WriteCasetainer(casetainer.Key, casetainer.Label, casetainer.Partial, lines);
                        convertedCaseCount++;
                    }

                    totalCaseCount++;

                    if (percent != null)
                        percent.Report(100f * totalCaseCount / casetainers.Count);
                }
            }
            finally
            {
                repository.Close();
            }
        }

        public int GetConvertedCaseCount()
        {
            return convertedCaseCount;
        }

        public int GetTotalCaseCount()
        {
            return totalCaseCount;
        }
    }
}
