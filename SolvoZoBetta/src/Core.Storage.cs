using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta
{
    public abstract partial class Core
    {
        /// <summary>
        /// Stores the queued measurements in the main database, one batch after another. Only one
        /// run drains the queue at a time; a batch queued while it runs is stored by that run.
        /// MeasurementManager.Store raises the storage status as it goes.
        /// </summary>
        protected async Task RunStoreMeasurements()
        {
            while (measurementStorageQueue.Count > 0 && await measurementQueueSemaphore.WaitAsync(0))
            {
                try
                {
                    while (measurementStorageQueue.TryDequeue(out IList<Measurement> measurements))
                    {
                        try
                        {
                            using (DBConnection connection = MainDatabase)
                                await MeasurementManager.Store(connection, measurements, this);
                        }
                        catch (Exception e)
                        {
                            Logger.Exception(e, "Error.Core");
                        }
                    }
                }
                finally
                {
                    measurementQueueSemaphore.Release();
                }
            }
        }
    }
}
