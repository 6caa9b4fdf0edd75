/*
 * Runs a background loop as a Windows service. Every 15 seconds, if the ClassJson instance reports
 * isLogin, it calls manual or automatic remote processing, chosen by whether info.TransType
 * contains "MANUEL". If isLogin is false, it logs a warning and builds a new ClassJson. OnStart
 * sets tekrar and starts the loop on a new thread, and OnStop clears tekrar so the loop ends.
 * Exceptions in a pass are written to the event log and the loop continues.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Configuration.Install;
using System.Threading;
using Newtonsoft.Json;


namespace CaldaLin
{
    public partial class Posmatik_Service : ServiceBase
    {
        private Thread myThread ;
        /// <summary>
        /// Loop condition, checked only after each pass and its 15-second sleep, so a stop can take
        /// up to that long to end the loop.
        /// </summary>
        private bool tekrar = true;
        private ClassJson classjson;

        public Posmatik_Service()
        {
            classjson = new ClassJson();
        }

        
        private void serviceLoop()
        {
            do
            {
                try
                {
                    if (classjson.isLogin)
                    {
                        if (classjson.info.TransType.Contains("MANUEL"))
                        {
                            classjson.RemoteProseding_Manuel();
                        }
                        else
                        {
                            classjson.RemoteProseding_Automatic();
                        }
                    }
                    else
                    {
                        Err.WriteEventLogEntry("MSSQL Login false", EventLogEntryType.Warning);
                        // Replacing the instance is the retry: the next pass checks isLogin on the
                        // fresh object.
                        classjson = new ClassJson();
                    }
                }
                catch (Exception ex)
                {
                    Err.WriteEventLogEntry("serviceLoop " + ex.Message, EventLogEntryType.Error);
                }

                // Sleeps after success and failure alike, so passes start at most once every 15
                // seconds.
                Thread.Sleep(15000);
            } 
            while (tekrar);
        }

        protected override void OnContinue()
        {
            Err.WriteEventLogEntry("OnContinue", EventLogEntryType.Information);
            myThread.Resume();
        }

        protected override void OnStart(string[] args)
        {
            Console.WriteLine("onStart");
            Err.WriteEventLogEntry("onStart", EventLogEntryType.Information);
            // Reset here so that a start after OnStop loops again instead of exiting after one
            // pass.
            this.tekrar = true;
            this.initThread();
        }

        protected override void OnStop()
        {
            Err.WriteEventLogEntry("onStop", EventLogEntryType.Warning);
            Console.WriteLine("OnStop");
            this.tekrar = false;
        }

        private void initThread()
        {
            {
                Console.WriteLine("initThread");
                // Each OnStart creates a new thread, and the field keeps only the latest one.
                myThread = new Thread(new ThreadStart(this.serviceLoop));
                
                myThread.Start();

            }
        }
    }
}
