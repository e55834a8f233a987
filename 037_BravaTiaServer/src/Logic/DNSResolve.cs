/*
 * Once a day, for one customer, looks up every known workstation's hostname in DNS and stores the
 * resolved address back on its record. Start reads run_dns_resolving and dns_resolve_time from the
 * customer's configuration and, when enabled, arms a timer for the first run at that time of day.
 * Each tick disables the timer, runs ResolveDNS through DoWork, sets a 24-hour interval and
 * re-arms unless Stop has set _shouldStop. ResolveDNS is public and can also be called on its own;
 * it prefers an IPv4 address, falls back to IPv6, and leaves the record untouched when neither
 * comes back.
 */
using log4net;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace BravaTia.Server.Logic
{
    public class DNSResolve
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DNSResolve));
        /// <summary>
        /// Created by StartDNSResolveTimer; stays null when resolving is disabled, which Stop and
        /// the finalizer check for.
        /// </summary>
        private System.Timers.Timer _dnsResolveTimer;
        /// <summary>
        /// Set by Stop and read by the timer callback both before and after a run.
        /// </summary>
        private bool _shouldStop;
        private string _customerName;
        DateTime _recentDnsResolveCheck;

        internal DNSResolve(string custName)
        {
            _customerName = custName;
            _recentDnsResolveCheck = (DateTime)System.Data.SqlTypes.SqlDateTime.MinValue; //indicates this was never executed yet
        }

        ~DNSResolve()
        {
            StopDNSResolveTimer();
        }

        /// <summary>
        /// This function stops the dnsResolveTimer
        /// </summary>
        private void StopDNSResolveTimer()
        {
            if (_dnsResolveTimer != null)
            {
                _logger.Info("Stopping DNS Resolve Timer");
                _dnsResolveTimer.Enabled = false;
                _dnsResolveTimer.Dispose();
            }
        }

        /// <summary>
        /// This function initiates the timer that resolves the IP addresses of the workstations once a day
        /// </summary>
        private void StartDNSResolveTimer()
        {
            //if the run_dns_resolving value found in the options file and it's value is true then update the dnsResolveTimer
            if (CustomerMapper.Map[_customerName].Config.GetBool("run_dns_resolving"))
            {
                // The first delay runs to the next occurrence of the configured time; e.g. now
                // 14:30 and target 03:00 gives 27:00 minus 14:30, so the first run is 12.5 hours
                // away.
                TimeSpan nowTime = DateTime.Now.TimeOfDay;
                TimeSpan resolvTestTime = ServerTools.ConvertToTimespan(CustomerMapper.Map[_customerName].Config.Get("dns_resolve_time"));
                _logger.Info(string.Format("Starting DNS resolve thread. Resolve is set to: {0}", resolvTestTime));

                TimeSpan defaultInterval = new TimeSpan(24, 0, 0);//24 hours
                if (resolvTestTime < nowTime)
                {
                    resolvTestTime = resolvTestTime.Add(defaultInterval);
                }
                TimeSpan delay = resolvTestTime - nowTime;
                _logger.Info("DNS Resolve will first run in " + delay.ToString() + " ");

                // A new timer is created on each call, and the handler is attached once to it.
                _dnsResolveTimer = new System.Timers.Timer(delay.TotalMilliseconds);
                _dnsResolveTimer.Elapsed += new ElapsedEventHandler(DNSResolveTimer_Elapsed);
                _dnsResolveTimer.Enabled = true;
                _dnsResolveTimer.Start();
            }
        }
        private void DNSResolveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Pool threads are reused and Thread.Name can only be assigned once, hence the null
            // check.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "DNSResolveTimer Thread";

            // Disabled for the duration of the work so a long resolve pass cannot overlap another
            // tick.
            _dnsResolveTimer.Enabled = false;

            if (!_shouldStop)
            {
                DoWork();

                // After the first run the interval is a fixed 24 hours, counted from when the run
                // finishes, since the timer is re-enabled only afterwards.
                int newInterval = 24 * 3600 * 1000; //24 hours
                if (_dnsResolveTimer.Interval != newInterval)
                {
                    _dnsResolveTimer.Interval = newInterval;
                }

                if (!_shouldStop)
                {
                    _dnsResolveTimer.Enabled = true;
                }
            }
        }

        private void DoWork()
        {
            try
            {
                // Errors that escape ResolveDNS, such as a failure to load the workstation list,
                // are logged here so the timer keeps its daily schedule.
                ResolveDNS();
            }
            catch (Exception ex)
            {
                _logger.Error("Error performing DNS Resolving", ex);
            }
        }

        /// <summary>
        /// This function performs the dns resolution of workstations
        /// </summary>
        public void ResolveDNS()
        {
            DateTime timerStart = DateTime.Now;

            _logger.Info("Starting DNS resolve process");
            //set up database connection.
            ComputerRepository computerRepository = new ComputerRepository(_customerName);
            // All workstations are loaded once; each one that resolves is then written back
            // individually through the same repository.
            var workstations = computerRepository.GetAll();

            int ws_counter = 0;
            foreach (var currentWorkstation in workstations)
            {
                // Counts every workstation visited, including those that fail or are skipped.
                ws_counter++;
                string strHost = currentWorkstation.Hostname;
                _logger.Info("Resolving strHost = " + strHost);
                try
                {
                    // A lookup failure for one host throws into the catch below, which logs a
                    // warning and moves on to the next workstation.
                    IPHostEntry hostent = Dns.GetHostEntry(strHost);

                    string ipv4 = "", ipv6 = "", currentIP;
                    if (hostent != null)
                    {
                        foreach (IPAddress address in hostent.AddressList)
                        {
                            //check if ipv4
                            currentIP = address.ToString();
                            // Only the first address of each family is kept; for a list holding
                            // two IPv4 addresses and one IPv6, ipv4 ends up with the first IPv4
                            // one.
                            if (address.AddressFamily == AddressFamily.InterNetwork && ipv4 == "")
                            {
                                ipv4 = currentIP;
                                _logger.Info("ipv4 = " + ipv4);
                            }

                            //check if ipv6
                            if (address.AddressFamily == AddressFamily.InterNetworkV6 && ipv6 == "")
                            {
                                ipv6 = currentIP;
                                _logger.Info("ipv6 = " + ipv6);
                            }
                            _logger.Info(address.ToString());
                        }
                    }

                    // IPv4 wins when both families are present; IPv6 is used only when no IPv4
                    // address came back.
                    if (ipv4 != "")
                    {
                        //update workstation ip
                        currentWorkstation.IP = ipv4;
                        _logger.Info("Updating " + strHost + " IP = " + ipv4);
                    }
                    else if (ipv6 != "")
                    {
                        currentWorkstation.IP = ipv6;
                        //update workstation ip
                        _logger.Info("Updating " + strHost + " IP = " + ipv6);
                    }
                    else
                    {
                        _logger.Info("Updating " + strHost + " continue");
                        // With no usable address the record is left as it is and Update is
                        // skipped.
                        continue;
                    }
                    computerRepository.Update(currentWorkstation);
                }
                catch (Exception ex)
                {
                    _logger.Warn("Problem Resolving " + strHost, ex);
                }
            }

            _logger.Info(string.Format("Resolve process is finished. {0} workstations were processed in total time of: {1}", ws_counter, DateTime.Now.Subtract(timerStart).ToString()));
        }

        internal void Start()
        {
            StartDNSResolveTimer();
        }
        internal void Stop()
        {
            // The flag is set first so a run already under way will not re-enable the timer.
            _shouldStop = true;
            if (_dnsResolveTimer != null)
            {
                _dnsResolveTimer.Stop();
            }
        }
    }
}
