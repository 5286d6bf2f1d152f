/*
 * Runs a TU deletion through a new OperationProcessor on DAL.Current and writes any exception to
 * the error log instead of passing it to the caller.
 */
using Fluency.Enterprise;
using FluencyFlow.DAL;
using System;

namespace FluencyServer {
    public static class ProcessThreads {
        public static void ProcessTUDeletion(TransferObject tObj) {
            try {
                new OperationProcessor(DAL.Current).DeleteTUs(tObj);
            } catch (Exception ex) {
                DAL.Current.SaveErrorLog("Error in TU deletion: " + ex.ToString());
            }
        }
    }
}
