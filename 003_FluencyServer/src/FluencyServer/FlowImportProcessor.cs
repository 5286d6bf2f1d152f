/*
 * Takes one transfer from the import queue per call, passes its translation-memory units and terms
 * to the operation processor, then removes it from the queue. A transfer without a positive
 * FlowItemID is logged and left in place. An exception is logged rather than thrown, and the item
 * is then not deleted.
 */
using Fluency.Enterprise;
using FluencyFlow.Core;
using FluencyFlow.DAL;
using System;

namespace FluencyServer
{
    /// <summary>
    /// Handles the processing of Translation Memories
    /// </summary>
    public class FlowImportProcessor
    {
        #region Class Properties

        private DAL _systemDal;
        private OperationProcessor _processor = null;
        private NotificationSettings _settings = new NotificationSettings();

        #endregion // Class Properties

        #region Methods

        #region Constructors

        public FlowImportProcessor(DAL systemDal)
        {
            _systemDal = systemDal;
            _processor = new OperationProcessor(systemDal);
        }

        #endregion // Constructors

        #region Process

        /// <summary>
        /// Processes the import queue.
        /// </summary>
        public void ProcessImportQueue()
        {
            try
            {
                //queue retrieved
                TransferObject transfer = DALOps.ImportGetQueue();

                // A null transfer ends the call with nothing done.
                if (transfer != null)
                {

                    if (transfer.FlowItemID < 1)
                    {
                        _systemDal.SaveErrorLog("Error in importing TMs or Terms, queue items have no ID!");
                        return;
                    }

                    // Each list is imported only when it is non-null and has entries, so a
                    // transfer with neither list is still deleted below.
                    if (transfer.TmList != null && transfer.TmList.Count > 0)
                    {
                        _processor.SaveTUs(transfer);
                    }

                    if (transfer.TermList != null && transfer.TermList.Count > 0)
                    {
                        _processor.ImportTerms(transfer);
                    }

                    // Deletion comes after both imports, so an exception in either one keeps the
                    // item queued.
                    DALOps.ImportDeleteQueueItem(transfer.FlowItemID);
                }
            }
            catch (Exception e)
            {
                _systemDal.SaveErrorLog("Error in importing TMs or Terms: \n\tError: " + e.ToString());
            }
        }

        #endregion // Process

        #endregion // Methods
    }
}
