/*
 * Console host with two concurrent activities. Main builds the DAL, starts a timer that runs the
 * flow jobs every minute, then loops on an HTTP listener and hands each request to the thread
 * pool. Serve reads a TransferObject as XML from the request body, Dispatch authorizes it and
 * routes it by RequestType to an OperationProcessor, and Answer builds replies for operations that
 * return a bool or a string. Timer passes and request threads share _systemDAL; _flowLock only
 * keeps flow passes from overlapping one another.
 */
using Fluency.Enterprise;
using FluencyFlow.DAL;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;

namespace FluencyServer {
    public static class Program {
        /// <summary>
        /// One serializer is built once and shared by all request threads, so it is not rebuilt per
        /// request.
        /// </summary>
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(TransferObject));
        /// <summary>
        /// RunFlow takes this with TryEnter, so a timer tick that arrives while a previous pass is
        /// still running returns at once instead of queueing behind it.
        /// </summary>
        private static readonly object _flowLock = new object();
        private static DAL _systemDAL;

        public static void Main(string[] args) {
            // The config path is the first argument or, without one, FluencyServer.config beside
            // the assembly; the DAL constructor also sets DAL.Current, which other classes read.
            _systemDAL = new DAL(args.Length > 0 ? args[0] : Path.Combine(DAL.CurrDirectory, "FluencyServer.config"));
            // A due time of 0 and a period of 60000 ms give a first pass immediately, then one
            // every minute; the using holds the timer for as long as Main runs.
            using (new Timer(_ => RunFlow(), null, 0, 60000)) {
                HttpListener listener = new HttpListener();
                listener.Prefixes.Add(_systemDAL.ServerSettings._httpPrefix);
                listener.Start();
                Console.WriteLine("FluencyServer listening on " + _systemDAL.ServerSettings._httpPrefix);
                while (true) {
                    // GetContext blocks until a request arrives; because context is declared
                    // inside the loop, each queued lambda captures its own request.
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }
        }

        private static void RunFlow() {
            if (!Monitor.TryEnter(_flowLock))
                return;
            try {
                // One FlowProjectProcessor serves both the bidding and maintenance steps.
                FlowProjectProcessor projects = new FlowProjectProcessor(_systemDAL);
                // Steps run in a fixed order: email queue, imports, bidding, project maintenance,
                // reminders, control log cleanup. Each is wrapped in Run, so a failing step is
                // logged and the later steps still run.
                Run(new FlowEmailProcessor(_systemDAL).ProcessEmailQueue);
                Run(new FlowImportProcessor(_systemDAL).ProcessImportQueue);
                Run(projects.ProcessFlowBidding);
                Run(projects.ProcessFlowProjectMaintenance);
                Run(new FlowReminderProcessor(_systemDAL).ProcessReminders);
                Run(new OperationProcessor(_systemDAL).ClearControlLogs);
            } finally {
                Monitor.Exit(_flowLock);
            }
        }

        /// <summary>
        /// Catches and logs any exception from job, so one failing step never ends the pass or the
        /// timer callback.
        /// </summary>
        private static void Run(Action job) {
            try {
                job();
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Error in flow processing " + ex.ToString());
            }
        }

        /// <summary>
        /// Any exception from reading, dispatching or writing is logged and the status code is set
        /// to 400; the finally closes the response on both paths.
        /// </summary>
        private static void Serve(HttpListenerContext context) {
            try {
                TransferObject request = (TransferObject)_serializer.Deserialize(context.Request.InputStream);
                TransferObject answer = Dispatch(request);
                context.Response.ContentType = "text/xml";
                _serializer.Serialize(context.Response.OutputStream, answer);
            } catch (Exception ex) {
                _systemDAL.SaveErrorLog("Error serving a request " + ex.ToString());
                context.Response.StatusCode = 400;
            } finally {
                context.Response.Close();
            }
        }

        /// <summary>
        /// Register is the only request type answered without calling Authorize. When Authorize
        /// does not return Success, the reply carries request.Response as its code and an empty
        /// result.
        /// </summary>
        private static TransferObject Dispatch(TransferObject request) {
            OperationProcessor op = new OperationProcessor(_systemDAL);
            if (request.RequestType == QueryType.Register)
                return Answer(request, op.Register(request.Security), null);
            if (op.Authorize(request) != ResponseCode.Success)
                return Answer(request, request.Response, null);
            // Some operations return a complete TransferObject; the others go through Answer. A
            // bool becomes Success or Fail, and a string goes into Result with Success. Dynamic
            // settings travel as serialized XML, out in Result and in through Query.
            switch (request.RequestType) {
                case QueryType.GetUsageStats: return op.GetUsageStats(request);
                case QueryType.ChangePassword: return op.ChangePassword(request);
                case QueryType.GetConfig: return op.GetConfig(request);
                case QueryType.SetConfig: return op.SetConfig(request);
                case QueryType.GetDynamicSettings: return Answer(request, ResponseCode.Success, WelneDex.Utilities.Serialize(op.GetDynamicSettings()));
                case QueryType.SetDynamicSettings: return Answer(request, op.SetDynamicSettings(WelneDex.Utilities.Deserialize<DynamicServerSettings>(request.Query)));
                case QueryType.TranslateUsingTMs: return op.TranslateUsingTMs(request);
                case QueryType.SearchTMStandard: return op.SearchTMStandard(request, false);
                case QueryType.SearchTMConcordance: return op.SearchTMConcordance(request);
                case QueryType.ImportTM: op.ImportTM(request); return Answer(request, true);
                case QueryType.SaveTUs: return Answer(request, op.SaveTUs(request));
                case QueryType.DeleteTU: return op.DeleteTU(request);
                case QueryType.DeleteTUs: return Answer(request, op.DeleteTUs(request));
                case QueryType.GetTU: return op.GetTU(request);
                case QueryType.GetTMTable: return op.GetTMTable(request, false);
                case QueryType.GetTMTableJava: return op.GetTMTable(request, true);
                case QueryType.ImportTerms: return Answer(request, ResponseCode.Success, op.ImportTerms(request));
                case QueryType.InsertTerms: return op.InsertTerms(request);
                case QueryType.UpdateTerms: return op.UpdateTerms(request);
                case QueryType.DeleteTerms: return op.DeleteTerms(request);
                case QueryType.GetTermTableSingle: return op.GetTermTableSingle(request, false);
                case QueryType.GetTermTableSingleJava: return op.GetTermTableSingle(request, true);
                case QueryType.GetTermTableAll: return op.GetTermTableAll(request, false);
                case QueryType.GetTermTableAllJava: return op.GetTermTableAll(request, true);
                case QueryType.GetTermBlackWhiteListTable: return op.GetTermBlackWhiteListTable(request);
                case QueryType.ImportBWTerms: return Answer(request, ResponseCode.Success, op.ImportBWTerms(request));
                case QueryType.InsertBWTerms: return op.InsertBWTerms(request);
                case QueryType.UpdateBWTerms: return op.UpdateBWTerms(request);
                case QueryType.DeleteBWTerms: return op.DeleteBWTerms(request);
                case QueryType.SearchRules: return op.SearchRules(request);
                case QueryType.InsertUpdate_Rules: return op.InsertUpdate_Rules(request);
                case QueryType.Delete_Rule: return op.Delete_Rule(request);
                case QueryType.GetDocumentFilters: return op.GetDocumentFilters(request);
                case QueryType.GetAdminUsers: return op.GetAdminUsers(request);
                case QueryType.SetAdminUsers: return op.SetAdminUsers(request);
                case QueryType.ProcessAdminQuery: return op.ProcessAdminQuery(request);
                case QueryType.SystemTest: return Answer(request, ResponseCode.Success, op.SystemTest());
                case QueryType.RebuildIndexes: op.RebuildIndexes(); return Answer(request, true);
                // Query must parse as an int; otherwise int.Parse throws, and Serve logs the
                // exception and answers 400.
                case QueryType.RecordFlowProgress: op.RecordFlowProgress(request.FlowItemID, int.Parse(request.Query)); return Answer(request, true);
                // Any request type not listed is answered with BadQuery and an empty result.
                default: return Answer(request, ResponseCode.BadQuery, null);
            }
        }

        /// <summary>
        /// true maps to Success and false to Fail, with an empty result.
        /// </summary>
        private static TransferObject Answer(TransferObject request, bool done) {
            return Answer(request, done ? ResponseCode.Success : ResponseCode.Fail, null);
        }

        /// <summary>
        /// Builds the reply from the request through the TransferObject copy constructor, then sets
        /// the code; a null result is sent as an empty string.
        /// </summary>
        private static TransferObject Answer(TransferObject request, ResponseCode response, string result) {
            TransferObject answer = new TransferObject(request);
            answer.Response = response;
            answer.Result = result ?? "";
            return answer;
        }
    }
}
