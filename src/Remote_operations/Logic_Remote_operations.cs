/*
 * Runs a background worker that keeps sending pending remote operation records to their URLs
 * together with the current idu, and stores each outcome back on the record. Each pass queries
 * records by "done" equal to false and posts each one. A successful response marks the record
 * done. An idu error on a record's first retry triggers a new login that can replace idu. After
 * ten failed attempts the record is marked done anyway. Exceptions that escape a pass go through
 * CheckError, and ten such passes in a row show a message and stop the loop. Dispose, Restart and
 * GetStatus control and report on the single worker thread.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Communications;
using Database;
using Log;
using Model;
using Newtonsoft.Json;

namespace Remote_operations
{
    public class Logic_Remote_operations : IDisposable
    {
        private Thread checkRemote_operations;
        private CsCommunications communications = null;
        private csLog log = null;
        /// <summary>
        /// Appended to every post body; the worker thread replaces it after a successful login, so
        /// later posts use the new value.
        /// </summary>
        private string idu;
        /// <summary>
        /// Checked at the top of each pass; set by Dispose and cleared again by Restart.
        /// </summary>
        private bool stop = false;

        public Logic_Remote_operations(CsCommunications _communications, csLog _log, string _idu)
        {
            communications = _communications;
            log = _log;
            idu = _idu;
            // The worker thread is only started when the configured connection string name does
            // not contain "test"; otherwise GetStatus answers false and Dispose has nothing to stop.
            if (!ConfigurationSettings.AppSettings["TPVConnectionStringName"].ToString().Contains("test"))
            {
                checkRemote_operations = new Thread(CheckRemote_operations);
                checkRemote_operations.Priority = ThreadPriority.Lowest;
                checkRemote_operations.Start();
            }
        }

        private void CheckRemote_operations()
        {
            // Incremented at the start of each pass and reset to 0 only after a pass finishes
            // without an escaping exception, so it counts consecutive failed passes.
            int errorCounter = 0;
            while (!stop)
            {
                errorCounter++;
                // Declared outside the try so the catch blocks can save the record that was being
                // processed when the exception escaped.
                CsRemote_operations operationRemote = null;
                try
                {
                    var remote_operations = TPVRepo.Record<CsRemote_operations>.GetObjectBy("done", false, null, null).ToList();
                    for (int i = 0; i < remote_operations.Count; i++)
                    {
                        operationRemote = remote_operations[i];
                        if (operationRemote != null)
                        {
                            var responseJSON = "";
                            // Bumped before the post so this attempt is counted even if the post
                            // throws; a record at 9 retries becomes 10 here and is given up below
                            // if this attempt fails.
                            operationRemote.Retries += 1;
                            operationRemote.Updated_at = DateTime.Now;
                            try
                            {
                                // URLs containing addArqueoCaja send the escaped payload as
                                // comunicacion, all others as venta, always after idu in the form
                                // body.
                                if (operationRemote.Url.Contains("addArqueoCaja"))
                                    responseJSON = communications.ProcessUrl_Post(operationRemote.Url, "idu=" + idu + "&comunicacion=" + Uri.EscapeDataString(operationRemote.Post).Replace("&", ""));
                                else
                                    responseJSON = communications.ProcessUrl_Post(operationRemote.Url, "idu=" + idu + "&venta=" + Uri.EscapeDataString(operationRemote.Post).Replace("&", ""));
                                CsErrorReturn errorReturn = JsonConvert.DeserializeObject<CsErrorReturn>(responseJSON);
                                operationRemote.Result_text = responseJSON;
                                // Result_text ends up as the server's error string, or empty when
                                // the response carries none.
                                if (errorReturn.Error == null)
                                    operationRemote.Result_text = "";
                                else
                                    operationRemote.Result_text = errorReturn.Error;

                                // The Result field is parsed again as JSON into CsSuccess; a
                                // missing Result or an unparsable response throws here and lands
                                // in the catch below, leaving the record not done.
                                CsSuccess success = JsonConvert.DeserializeObject<CsSuccess>(errorReturn.Result.ToString());

                                if (success != null && success.Success)
                                    operationRemote.Done = true;
                                else
                                {
                                    operationRemote.Done = false;
                                    // A new login is tried only on a record's first retry, not on
                                    // later ones. A null result or an empty Idu keeps the current
                                    // idu.
                                    if (errorReturn.Error == "idu_empty" || errorReturn.Error == "idu_error")
                                    {
                                        if (operationRemote.Retries == 1)
                                        {
                                            CSIdu csIdu = communications.ValidateTPV(ConfigurationSettings.AppSettings["url"].ToString(), ConfigurationSettings.AppSettings["user"].ToString(), ConfigurationSettings.AppSettings["password"].ToString());
                                            if (csIdu != null)
                                                if (csIdu.Idu != "")
                                                    idu = csIdu.Idu;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log.WriteLog(csLog.LogTypus.ERROR, new Exception("No se ha podido enviar esta accion: " + operationRemote.Result_text + ". Response: " + responseJSON + ". Url = " + operationRemote.Url + "? " + operationRemote.Post + ". Num_try= " + operationRemote.Retries), null);
                                operationRemote.Result_text = ex.Message;
                                operationRemote.Done = false;
                            }
                            // After ten attempts a still-failing record is marked done so the
                            // query no longer returns it; Result_text keeps its last error for
                            // inspection.
                            if (operationRemote.Retries == 10 && !operationRemote.Done)
                            {
                                operationRemote.Done = true;
                                log.WriteLog(csLog.LogTypus.ERROR, new Exception("Agotados los intentos de enviar esta accion: " + operationRemote.Result_text + ". Response: " + responseJSON + ". Url = " + operationRemote.Url + "? " + operationRemote.Post + ". Num_try= " + operationRemote.Retries), null);
                            }
                            // Saved after every attempt so Retries, Updated_at, Result_text and
                            // Done persist whether or not the post succeeded.
                            operationRemote.Save();
                        }
                    }
                    // One-second pause between passes; the reset below runs only when the whole
                    // pass completed.
                    Thread.Sleep(1000);
                    errorCounter = 0;
                }
                catch (ThreadAbortException ex)
                {
                    log.WriteLog(csLog.LogTypus.INFO, ex, null);
                    // Saves the record in progress so its increased retry count is kept.
                    if (operationRemote != null)
                        operationRemote.Save();
                }
                catch (Exception e)
                {
                    // Errors that CheckError could handle are logged at INFO level, the rest at
                    // ERROR; a lost database connection resets the repository, and a rejected
                    // session id triggers a new login.
                    if (CheckError(e))
                        log.WriteLog(csLog.LogTypus.INFO, e, null);
                    else
                        log.WriteLog(csLog.LogTypus.ERROR, e, null);
                    try
                    {
                        if (operationRemote != null)
                            operationRemote.Save();
                    }
                    catch (Exception ex)
                    {
                        // The record then stays pending as it was.
                        log.WriteLog(csLog.LogTypus.ERROR, ex, null);
                    }
                    // A failed pass waits the same second, so a brief outage is not ten failures.
                    Thread.Sleep(1000);
                    // Reaches 10 only after ten passes in a row end in this catch. Dispose called
                    // from the worker sets stop and skips the Join, so the loop ends after this
                    // pass.
                    if (errorCounter == 10)
                    {
                        MessageBox.Show("Se ha producido un error. Se recomienda reiniciar el programa. Si el problema persiste contacte con el departamento de informática.", "TPV", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                        Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                stop = true;
                // Join is skipped on the worker itself, since a thread joining itself would block
                // forever; other callers wait until the current pass, including its sleep,
                // finishes.
                if (checkRemote_operations != null && Thread.CurrentThread != checkRemote_operations)
                    checkRemote_operations.Join();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool GetStatus()
        {
            try
            {
                // False when the thread was never started because of the test setting, or after it
                // has exited.
                return checkRemote_operations != null && checkRemote_operations.IsAlive;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stops the running worker thread, if any, and starts a new one.
        /// </summary>
        public void Restart()
        {
            try
            {
                // Dispose waits for the old thread to end before stop is cleared; clearing it
                // first could leave the old loop running alongside the new one.
                Dispose();
                stop = false;
                // Starts a thread even when the constructor skipped it because of the test
                // setting.
                checkRemote_operations = new Thread(CheckRemote_operations);
                checkRemote_operations.Priority = ThreadPriority.Lowest;
                checkRemote_operations.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool CheckError(Exception ex)
        {
            try
            {
                // Errors are recognised by message text; true means handled, so the caller logs at
                // INFO.
                if (ex.Message.Contains("Connection must be valid and open"))
                {
                    // The next pass then queries through a new repository instance.
                    TPVRepo.ResetInstance();
                    return true;
                }
                else if (ex.Message.Contains("idu_empty") || ex.Message.Contains("idu_error"))
                {
                    // Logs in again with the configured user and password; true only when a
                    // non-empty idu was obtained.
                    return ValidateTPV(ConfigurationSettings.AppSettings["user"].ToString(), ConfigurationSettings.AppSettings["password"].ToString());
                }
                return false;
            }
            catch (Exception exe)
            {
                throw exe;
            }
        }

        private bool ValidateTPV(string _userTpv, string _passwordTpv)
        {
            try
            {
                CSIdu csIdu = communications.ValidateTPV(ConfigurationSettings.AppSettings["url"].ToString(), _userTpv, _passwordTpv);
                // A null csIdu throws here and, like any failure, yields false with idu left
                // unchanged.
                if (csIdu.Idu != null && csIdu.Idu != "")
                {
                    idu = csIdu.Idu;
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
