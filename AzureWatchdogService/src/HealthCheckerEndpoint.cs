using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AzureWatchdogService
{
    /// <summary>
    ///  The implementation of an HTTP endpoint for the ATW health checker. 
    /// </summary>
    internal class HealthCheckerEndpoint
    {
        private HttpListener _listener;
        private AldatorMgtRest.AldatorMgtRestClient _mgtRestClient;
        private bool _aborting;
        private string _stopRequestUrl = string.Empty;

        /// <summary>
        /// Initialize the endpoint with exclusive or shared access (locked down to local access only or available to any client machines).
        /// </summary>
        /// <param name="listenerPort">The listening port for the endpoint.</param>
        /// <param name="mgtRestClient">The <see cref="AldatorMgtRest.AldatorMgtRestClient"/> instance to use for the endpoint to check AldaTor service status.</param>
        /// <param name="runAsAdmin">Determines exclusive or shared access to the port.</param>
        public HealthCheckerEndpoint(ushort listenerPort, AldatorMgtRest.AldatorMgtRestClient mgtRestClient, bool runAsAdmin)
        {
            // 'runAsAdmin' determines whether the listener is locked down to local access only or allows access from any machine.
            string[] prefixes = runAsAdmin ?
                new string[] {
                    string.Format("http://*:{0}/", listenerPort),
                } :
                new string[] {
                    string.Format("http://localhost:{0}/", listenerPort),
                };

            _mgtRestClient = mgtRestClient;

            _stopRequestUrl = string.Format("http://localhost:{0}/stop", listenerPort);

            // URI prefixes are required.
            _listener = new HttpListener();
            foreach (string s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }
        }

        /// <summary>
        /// Starts the endpoint listening and then handles incoming requests.
        /// </summary>
        /// <param name="ct">A cancellation token.</param>
        public async Task RunAsync(CancellationToken ct)
        {
            // Prepare and start listener
            try
            {
                _listener.Start();
                Log.Information("The health check service started.");
            }
            catch (HttpListenerException e)
            {
                Log.Error(e, "Error starting the health check service's HTTP listener.");
            }

            if (_listener.IsListening)
            {
                await HealthCheckHandler(ct);
            }
        }

        /// <summary>
        /// Handle incoming requests.
        /// </summary>
        /// <param name="ct">A cancellation token.</param>
        protected async Task HealthCheckHandler(CancellationToken ct)
        {
            bool listen = true;
            string status = "Healthy"; /* default to healthy in case AldaTor service status can't be determined first time around */

            while (listen)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    HttpListenerContext context = await _listener.GetContextAsync();
                    HttpListenerRequest req = context.Request;

                    // Check if user is requesting health status
                    if (req.HttpMethod == HttpMethod.Get.Method && req.RawUrl == "/")
                    {
                        try
                        {
                            AldatorMgtRest.HostStatusRecord status_object = await _mgtRestClient.GetLocalHostStatusAsync(ct);

                            switch (status_object.Status)
                            {
                                case HostStatus.Inactive:
                                case HostStatus.Joining:
                                case HostStatus.Active:
                                case HostStatus.Leaving:
                                    status = "Healthy";
                                    break;

                                case HostStatus.Unknown:
                                case HostStatus.Isolated:
                                case HostStatus.NotReady:
                                case HostStatus.Disconnected:
                                default:
                                    status = "Unhealthy";
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                            Log.Error("The local SYDAVAN service is unavailable.");
                            status = "Unhealthy";
                        }
                    }
                    // Check if caller is requesting health check endpoint to stop.
                    else if (req.HttpMethod == HttpMethod.Get.Method && req.RawUrl == "/stop" && req.IsLocal)
                    {
                        listen = false;
                        status = "Unhealthy";
                    }
                    else
                    {
                        // Not found or method not permitted
                        int status_code = req.HttpMethod != HttpMethod.Get.Method ? 405 : req.Url?.AbsolutePath != "/" ? 404 : 403;
                        context.Response.StatusCode = status_code;
                        context.Response.ContentLength64 = 0;
                        context.Response.Close();
                        continue;
                    }

                    HttpListenerResponse resp = context.Response;

                    // Construct a response
                    string payload = JsonConvert.SerializeObject(new { Status = status });
                    byte[] _responseArray = Encoding.UTF8.GetBytes(payload);

                    // Write out to the response stream
                    context.Response.StatusCode = 200;
                    resp.ContentLength64 = _responseArray.Length;
                    resp.ContentType = "application/json";
                    Stream output = resp.OutputStream;
                    output.Write(_responseArray, 0, _responseArray.Length);
                    output.Close();
                }
                catch (HttpListenerException e)
                {
                    listen = false;
                    if (!_aborting)
                        Log.Error(e, "Error processing the health check request, stopping the listener...");
                }
                catch (Exception e)
                {
                    listen = false;
                    if (!_aborting)
                        Log.Error(e, "Error processing the health check request, stopping the listener...");
                }
            }

            Stop();
        }

        /// <summary>
        /// Stops and closes the endpoint listener.
        /// </summary>
        public void Stop()
        {
            if (_listener != null && _listener.IsListening)
            {
                try
                {
                    _listener.Stop();
                    _listener.Close();
                    Log.Information("The health check service stopped.");
                }
                catch (HttpListenerException e)
                {
                    Log.Error(e, "Error stopping the health check service's HTTP listener.");
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error stopping the health check service's HTTP listener.");
                }
            }
        }

        /// <summary>
        /// Abort the endpoint listener.
        /// </summary>
        public void Abort()
        {
            if (_listener != null && _listener.IsListening)
            {
                try
                {
                    _aborting = true;
                    _listener.Abort();
                    Log.Information("The health check service shut down.");
                }
                catch (HttpListenerException e)
                {
                    Log.Error(e, "Error aborting the health check service's HTTP listener.");
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error aborting the health check service's HTTP listener.");
                }
            }
        }

        /// <summary>
        /// Sends a stop request to the local health check endpoint.
        /// </summary>
        /// <remarks>
        /// This method is used to test the health check endpoint outside of an Azure Health Check.
        /// </remarks>
        public async Task SendStopRequest()
        {
            using (HttpClient httpClient = new HttpClient())
            using (Stream stream = await httpClient.GetStreamAsync(_stopRequestUrl))
            using (StreamReader streamReader = new StreamReader(stream))
            using (JsonTextReader jsonTextReader = new JsonTextReader(streamReader))
            {
                JsonSerializer serializer = new JsonSerializer();
                try
                {
                    JObject obj = serializer.Deserialize<dynamic>(jsonTextReader);
                }
                catch (JsonReaderException ex)
                {
                    Log.Error(ex, "Error deserializing the response to local stop request received from the health check service.");
                }
            }
        }
    }
}
