/*
 * Manages groups of user code that run on the store's hosts by writing, reading and removing
 * descriptor records in the store itself. Every start path builds an InvocationGrid descriptor and
 * serializes it. It then calls StopIG to clear any earlier descriptor under the same key, Puts the
 * new one, and blocks in WaitForGridWorkerStartup until every worker answers a readiness
 * InvokeOnce. The zip path first uploads the archive under a key built from the grid ID and the
 * archive's SHA-256 hash, and stores that key, base64 encoded, as the descriptor's CodeLocation;
 * StopIG and RetrieveZipFile decode it back. Listing and signalling both go through one stored
 * list of keys, which GetIgObjectKeys reads.
 */
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// This class is used to manage InvocationGrids.
    /// <para />An invocation grid allows application code to be run on the AldaTor
    /// StateServer host(s) so that application code can execute close to where data
    /// is stored in the grid.
    /// </summary>
    public static class InvocationGridManager
    {
        /// <summary>
        /// Upper bound on each readiness InvokeOnce call in WaitForGridWorkerStartup, so a single
        /// probe can take this long on top of the sleep taken before it.
        /// </summary>
        private static readonly TimeSpan InvokeOnceTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Pause taken before every readiness probe, the first one included, so even a grid that is
        /// ready at once costs the caller three seconds.
        /// </summary>
        private static readonly TimeSpan DelayBetweenGridReadinessProbes = TimeSpan.FromSeconds(3);

        /// <summary>
        /// The probe loop runs for retry 0 through this value inclusive, so 30 here means 31
        /// probes: at least 31 × 3 = 93 seconds of sleeping, plus up to 20 seconds per probe,
        /// before a timeout is raised.
        /// </summary>
        private static readonly int MaxReadinessRetries = 30;

        /// <summary>
        /// This method is used to deploy new code that will run on the AldaTor StateServer 
        /// host(s) by first "zip"ping that code and send it through the AldaTor StateServer
        /// service itself.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the deployment to the grid.</param>
        /// <param name="igName">A unique name for this InvocationGrid. For example: the name of the application that is being deployed.</param>
        /// <param name="pathToZip">A path to a "zip" file containing the code that should be run on the AldaTor StateServer host(s).</param>
        /// <param name="executableName">The name of a .NET "executable" contained within the zip file.</param>
        /// <param name="cmdLineParams">An optional (can be null) string of command line arguments that should be passed to the IG code when executed.</param>
        /// <param name="startupParam">A byte[] that is serialized as part of the {IIgStartup}.Start(startupParam) method call.</param>
        /// <param name="options">Options used for this invocation grid.</param>
        public static void DeployZipThroughService(GridConnection conn, string igName,
            string pathToZip, string executableName, string cmdLineParams, byte[] startupParam,
            InvocationGridOptions options)
        {
            // All arguments are checked before the zip file is touched, so a bad argument throws
            // before any archive is hashed or uploaded.
            if (conn == null)
                throw new ArgumentNullException("conn");
            if (String.IsNullOrEmpty(igName))
                throw new ArgumentException("igName cannot be null or empty");
            if (String.IsNullOrWhiteSpace(pathToZip))
                throw new ArgumentException("pathToZip cannot be null, empty, or whitespace");
            if (String.IsNullOrWhiteSpace(executableName))
                throw new ArgumentException("executableName cannot be null, empty, or whitespace");
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Simulation support is the only flag that can be set; with default options the
            // descriptor carries IgFlags.None.
            IgFlags igFlags = IgFlags.None;
            if (options.EnableSimulationSupport)
            {
                igFlags |= IgFlags.SupportSimulation;
            }

            // Create IG
            InvocationGrid ig = new InvocationGrid
            {
                Name = igName,
                IgDeploymentType = IgDeploymentType.ZipArchiveInService,
                ExectuableName = executableName,
                Arguments = cmdLineParams,
                StartupParam = startupParam,
                Flags = igFlags
            };

            // Send ZIP file to grid
            var zipKey = StoreZipInService(pathToZip, ig.ID, conn);

            // Make zipKey into string for storing in the IG
            ig.CodeLocation = Convert.ToBase64String(zipKey.ToByteArray());

            // Create IG "descriptor" object in grid, overwriting existing IG if any.

            //
            // IG configuration objects are stored in the grid in a special, reserved container,
            // using well known keys to make it possible to list all invocation grids that are deployed.
            //

            ObjectKey igKey = new ObjectKey(ig.ID, IgWorkerType.BootstrappedDelegates);
            // The descriptor is serialized once, up front; the same bytes serve both the equality
            // check against the stored copy and the Put below.
            var ms = new MemoryStream();
            ig.Serialize(ms);

            // Check to see if invocation grid already exists
            var response = conn.Store.Read(igKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                keyList: null,
                mmfKey: null);

            // Any read result other than Success, whether not found or an error code, skips StopIG
            // here and goes straight to a fresh Put.
            if (response.ErrorCode == ErrorCode.Success)
            {
                // Object already exists; see if we can prevent a shutdown iff the config has not changed
                var newConfigData = ms.ToArray();
                // A byte-for-byte match means the name, executable, arguments, startup bytes and
                // flags are unchanged, and so is CodeLocation, which comes from the hash-based
                // archive key. The method then returns without restarting and without waiting for
                // readiness. Changing only cmdLineParams, for example, makes the bytes differ and
                // forces a stop and redeploy.
                if (response.ObjectData.SequenceEqual(newConfigData))
                {
                    return;
                }
                else
                {
                    // Shutdown first if already running.
                    StopIG(conn, igName);
                    // StopIG also removes the stored archive, which may share this key; store it again.
                    StoreZipInService(pathToZip, ig.ID, conn);
                }
            }

            // Default create policy for the descriptor, unlike the explicit CreatePolicy that
            // StoreZipInService builds for the archive.
            CreatePolicyBuilder policyBuilder = new CreatePolicyBuilder();

            conn.Store.Put(igKey, VersionToken.Empty, LockToken.Empty, ms, null, null, PutFlags.None, policyBuilder.Build());

            // Blocks for at least one probe interval; if the workers do not report ready, the
            // descriptor just written is removed and the exception reaches the caller.
            WaitForGridWorkerStartup(conn, ig);
        }

        /// <summary>
        /// This method is used to deploy new code that will run on the AldaTor StateServer 
        /// host(s) by first "zip"ping that code and send it through the AldaTor StateServer
        /// service itself.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the deployment to the grid.</param>
        /// <param name="igName">A unique name for this InvocationGrid. For example: the name of the application that is being deployed.</param>
        /// <param name="pathToZip">A path to a "zip" file containing the code that should be run on the AldaTor StateServer host(s).</param>
        /// <param name="executableName">The name of a .NET "executable" contained within the zip file.</param>
        /// <param name="cmdLineParams">An optional (can be null) string of command line arguments that should be passed to the IG code when executed.</param>
        /// <param name="startupParam">A byte[] that is serialized as part of the {IIgStartup}.Start(startupParam) method call.</param>
        public static void DeployZipThroughService(GridConnection conn, string igName,
            string pathToZip, string executableName, string cmdLineParams, byte[] startupParam)
        {
            // Passes the shared InvocationGridOptions.Default instance, so simulation support is
            // off unless that shared object's settable property has been changed.
            DeployZipThroughService(conn, igName, pathToZip, executableName, cmdLineParams, startupParam,
                InvocationGridOptions.Default);
        }

        /// <summary>
        /// This method attaches to a running process and so does not "deploy" code grid code. The "igName" passed
        /// to this method must match what was configured as the IgName when starting up IG.
        /// The simulation service connects to TCP port given by the startupPort parameter.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the deployment to the grid.</param>
        /// <param name="igName">A unique name for this InvocationGrid. For example: the name of the application that is being deployed.</param>
        /// <param name="startupPort">The simulation service attached to the porvided port number.</param>
        /// <param name="startupParam">A byte[] that is serialized as part of the {IIgStartup}.Start(startupParam) method call.</param>
        /// <param name="options">Options used for this invocation grid.</param>
        public static void AttachToRunningWorker(GridConnection conn, string igName, ushort startupPort,
            byte[] startupParam, InvocationGridOptions options)
        {
            // No executable or file path is checked here, because this path refers to a worker
            // process that is already running.
            if (conn == null)
                throw new ArgumentNullException("conn");
            if (String.IsNullOrEmpty(igName))
                throw new ArgumentException("igName cannot be null or empty");
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // For an attached grid the descriptor's CodeLocation carries the port as a decimal
            // string, so port 9000 becomes "9000", and the executable name and arguments are empty
            // strings.
            IgFlags igFlags = IgFlags.None;
            if (options.EnableSimulationSupport)
            {
                igFlags |= IgFlags.SupportSimulation;
            }

            // Create IG
            InvocationGrid ig = new InvocationGrid
            {
                Name = igName,
                IgDeploymentType = IgDeploymentType.Attach,
                ExectuableName = String.Empty,
                CodeLocation = startupPort.ToString(),
                Arguments = String.Empty,
                StartupParam = startupParam,
                Flags = igFlags
            };

            // Create IG "descriptor" object in grid, overwriting existing IG if any.

            //
            // IG configuration objects are stored in the grid in a special, reserved container,
            // using well known keys to make it possible to list all invocation grids that are deployed.
            //

            ObjectKey igKey = new ObjectKey(ig.ID, IgWorkerType.BootstrappedDelegates);
            // Serialized just as in the zip path, but never compared with a stored copy before
            // overwriting.
            var ms = new MemoryStream();
            ig.Serialize(ms);

            // Shutdown first if already running.
            StopIG(conn, igName);

            // StopIG has already removed any earlier descriptor (and, for a zip deployment, its
            // archive), so this Put always follows a stop attempt, even when the stored
            // configuration is identical.
            CreatePolicyBuilder policyBuilder = new CreatePolicyBuilder();

            conn.Store.Put(igKey, VersionToken.Empty, LockToken.Empty, ms, null, null, PutFlags.None, policyBuilder.Build());

            // Same readiness wait and failure cleanup as the zip path.
            WaitForGridWorkerStartup(conn, ig);
        }

        /// <summary>
        /// This method attaches to a running process and so does not "deploy" code grid code. The "igName" passed
        /// to this method must match what was configured as the IgName when starting up IG.
        /// The simulation service connects to TCP port given by the startupPort parameter.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the deployment to the grid.</param>
        /// <param name="igName">A unique name for this InvocationGrid. For example: the name of the application that is being deployed.</param>
        /// <param name="startupPort">The simulation service attached to the porvided port number.</param>
        /// <param name="startupParam">A byte[] that is serialized as part of the {IIgStartup}.Start(startupParam) method call.</param>
        public static void AttachToRunningWorker(GridConnection conn, string igName, ushort startupPort,
            byte[] startupParam)
        {
            // Relies on the shared default options instance, like the other default overloads.
            AttachToRunningWorker(conn, igName, startupPort, startupParam, InvocationGridOptions.Default);
        }

        /// <summary>
        /// Start an invocation grid with the requested deployment type using the specified options.
        /// </summary>
        private static void StartPreinstalledIG(GridConnection conn, string igName,
            string executableName, string cmdLineParams, string workingDir, byte[] startupParam,
            IgDeploymentType igDeploymentType, InvocationGridOptions options)
        {
            // Shared by StartLocalDevIG and the public StartPreinstalledIG; those entry points run
            // their own checks first, and this method then checks the arguments common to both.
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));

            if (String.IsNullOrEmpty(igName))
                throw new ArgumentException("igName cannot be null or empty");

            if (String.IsNullOrWhiteSpace(executableName))
                throw new ArgumentException("executableName cannot be null, empty, or whitespace");

            if (String.IsNullOrWhiteSpace(workingDir))
                throw new ArgumentException("workingDir cannot be null, empty, or whitespace");

            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Here CodeLocation holds a working directory, while StopIG decodes a zip-type
            // CodeLocation as a base64 archive key, so the zip type is refused.
            if (igDeploymentType == IgDeploymentType.ZipArchiveInService)
            {
                throw new ArgumentException("Not a preinstalled deployment type.", nameof(igDeploymentType));
            }

            IgFlags igFlags = IgFlags.None;
            if (options.EnableSimulationSupport)
            {
                igFlags |= IgFlags.SupportSimulation;
            }

            // Create IG
            InvocationGrid ig = new InvocationGrid
            {
                Name = igName,
                IgDeploymentType = igDeploymentType,
                ExectuableName = executableName,
                CodeLocation = workingDir,
                Arguments = cmdLineParams,
                StartupParam = startupParam,
                Flags = igFlags,
            };

            // Create IG "descriptor" object in grid, overwriting existing IG if any.

            //
            // IG configuration objects are stored in the grid in a special, reserved container,
            // using well known keys to make it possible to list all invocation grids that are deployed.
            //

            ObjectKey igKey = new ObjectKey(ig.ID, IgWorkerType.BootstrappedDelegates);
            // Serialized before the stop, so the bytes reflect only the arguments and not any
            // state found in the store.
            var ms = new MemoryStream();
            ig.Serialize(ms);

            // Shutdown previous IG if already running.
            StopIG(conn, igName);

            // Same order as the other paths: stop the old grid, Put the new descriptor, then wait
            // for readiness.
            CreatePolicyBuilder policyBuilder = new CreatePolicyBuilder();

            conn.Store.Put(igKey, VersionToken.Empty, LockToken.Empty, ms, null, null, PutFlags.None, policyBuilder.Build());

            WaitForGridWorkerStartup(conn, ig);
        }

        /// <summary>
        /// Start LocalDevIG using the specified IG options. Note that this method can only be called from a client
        /// that runs on the same system as the IG being started. If the method is called from a remote client,
        /// an exception is thrown.
        /// </summary>
        public static void StartLocalDevIG(GridConnection conn, string igName,
            string executableName, string cmdLineParams, string workingDir, byte[] startupParam,
            InvocationGridOptions options)
        {
            // IsLocalClient is checked before any argument validation, so a remote client gets
            // InvalidOperationException whatever the other arguments are.
            if (!conn.IsLocalClient)
            {
                throw new InvalidOperationException("StartLocalDevIG cannot be called from a remote client.");
            }

            // LocalDevIG passes straight through, without the rooted-path and ".." checks that the
            // public preinstalled overload applies, so the working directory here may be absolute.
            StartPreinstalledIG(conn, igName,
                executableName, cmdLineParams, workingDir, startupParam,
                igDeploymentType: IgDeploymentType.LocalDevIG, options);
        }

        /// <summary>
        /// Start LocalDevIG using the specified IG options. Note that this method can only be called from a client
        /// that runs on the same system as the IG being started. If the method is called from a remote client,
        /// an exception is thrown.
        /// </summary>
        public static void StartLocalDevIG(GridConnection conn, string igName,
            string executableName, string cmdLineParams, string workingDir, byte[] startupParam)
        {
            // Uses the shared default options instance.
            StartLocalDevIG(conn, igName, executableName, cmdLineParams, workingDir, startupParam,
                InvocationGridOptions.Default);
        }

        /// <summary>
        /// Start an IG executable using the specified options.
        /// </summary>
        public static void StartPreinstalledIG(GridConnection conn, string igName,
            string executableName, string cmdLineParams, string workingDir, byte[] startupParam,
            InvocationGridOptions options)
        {
            // Rejects absolute paths such as "/opt/app" or "C:\app"; only relative paths such as
            // "MyApp/bin" pass on.
            if (Path.IsPathRooted(workingDir))
            {
                throw new ArgumentException("Working directory must be relative to preinstalled folder on AldaTor host(s). The folder must be under C:\\ProgramData\\AldaTor Software\\PreinstalledIG (Windows) or /usr/share/AldaTor Software/PreinstalledIG (Linux)", nameof(workingDir));
            }
            // A plain substring test, so ".." anywhere is refused, including in names such as
            // "app..v2" that are not parent references.
            if (workingDir.Contains(".."))
            {
                throw new ArgumentException(@"Relative paths containing "".."" are not permitted.", nameof(workingDir));
            }

            // After these path checks, the private overload validates the remaining arguments and
            // runs stop, Put and wait.
            StartPreinstalledIG(conn, igName,
                executableName, cmdLineParams, workingDir, startupParam,
                igDeploymentType: IgDeploymentType.Preinstalled, options);
        }

        /// <summary>
        /// Start an IG executable using the default options.
        /// </summary>
        public static void StartPreinstalledIG(GridConnection conn, string igName,
            string executableName, string cmdLineParams, string workingDir, byte[] startupParam)
        {
            // Default options overload; the same path checks apply.
            StartPreinstalledIG(conn, igName, executableName, cmdLineParams, workingDir, startupParam,
                InvocationGridOptions.Default);
        }

        /// <summary>
        /// This method is used to undeploy code previously deployed with DeployZipThroughService, StartPreinstalledIG, StartLocalDevIG, or AttachToRunningWorker.
        /// <para />For an IG deployed through the service, the stored ZIP archive is removed from the store as well.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the request to the grid.</param>
        /// <param name="igName">The same igName string given on DeployZipThroughService or AttachToRunningWorker.</param>
        /// <returns>True if the IG term signal was sent to running process/worker. False if the IG was not running.</returns>
        public static bool StopIG(GridConnection conn, string igName)
        {
            // The key is rebuilt from the name, so StopIG finds a descriptor only if igName maps
            // to the same ID that was used when the descriptor was written.
            var igId = igName.ToInvocationGridId();
            var igKey = new ObjectKey(igId, IgWorkerType.BootstrappedDelegates);

            // Read the IG to see if it exists and how it was deployed.
            var readResponse = conn.Store.Read(igKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                keyList: null,
                mmfKey: null);
            if (readResponse.ErrorCode == ErrorCode.Success)
            {
                // The stored descriptor, not the caller, decides the cleanup: only a zip
                // deployment also has an archive object to delete.
                var existingIg = InvocationGrid.Deserialize(readResponse.ObjectData);
                switch (existingIg.IgDeploymentType)
                {
                    case IgDeploymentType.ZipArchiveInService:
                        // Remove the zip file object too.
                        var codeKeyData = Convert.FromBase64String(existingIg.CodeLocation);
                        // CodeLocation was written as base64 of the archive key's bytes; a decoded
                        // length other than 40 throws before anything is removed.
                        if (codeKeyData.Length != ObjectKey.Size)
                            throw new InvalidOperationException("Expecting key to zip file to be 40 bytes.");

                        ObjectKey zipFileKey = new ObjectKey(codeKeyData, 0, ObjectKey.Size);

                        conn.Store.Remove(zipFileKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);
                        // Falls into the shared branch, so the descriptor is removed after the
                        // archive.
                        goto case IgDeploymentType.LocalDevIG;
                    default:
                        // Any deployment type not listed here throws, leaving the descriptor in
                        // place.
                        throw new NotImplementedException($"Shutting down unexpected deployment type '{existingIg.IgDeploymentType}'.");
                    case IgDeploymentType.LocalDevIG:
                    case IgDeploymentType.Preinstalled:
                    case IgDeploymentType.Attach:
                        // Removing the descriptor record is the action that StopIG reports as true
                        // on success.
                        var removeResponse = conn.Store.Remove(igKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);

                        switch (removeResponse.ErrorCode)
                        {
                            case ErrorCode.Success:
                                // Waits two seconds before returning true, so every start path
                                // that finds a running grid pauses this long before putting the
                                // new descriptor.
                                Thread.Sleep(2000);
                                return true;
                            // The record vanished between the read and the remove, for example
                            // because another client stopped the grid, so it is reported as not
                            // running.
                            case ErrorCode.ObjectNotFound:
                                return false;
                            default:
                                throw AldatorException.GetException("stop invocation grid", (int)removeResponse.ErrorCode, igName);
                        }
                }
            }
            else if (readResponse.ErrorCode == ErrorCode.ObjectNotFound)
            {
                // Nothing is stored under this name, so there is nothing to stop, and the start
                // paths go on to Put.
                return false;
            }
            else
            {
                // Other read errors throw before anything is removed.
                throw new AldatorException("stop invocation grid", (int)readResponse.ErrorCode, igName);
            }
        }

        /// <summary>
        /// This method signals all running invocation grids
        /// to attempt cancel any currently running InvokeOnce calls. This method should be used
        /// with extreme care. It is possible that currently executing invocations need to finish
        /// and if they are cancelled, it could cause partial data inconsistency. However, in some scenarios,
        /// invocations never return and can cause a deployment to hang if the user wishes to stop a grid.
        /// This method can be used to signal any running invocations.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the request to the grid.</param>
        /// <param name="cancellationToken">A cancellation token (optional; can be default) to cancel the grid operation.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static void SignalAllInvocationGrids(GridConnection conn, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Every key in the stored list is touched, without the IsBootstrappedIgKey filter that
            // GetInvocationGrids applies.
            foreach (var appKey in GetIgObjectKeys(conn))
            {
                // The token is handed to each touch; the loop itself does not check it between
                // keys.
                var response = conn.Store.TouchMetadata(appKey, cancellationToken);

                switch (response)
                {
                    case ErrorCode.Success:
                    // A listed key whose object is already gone is skipped; any other error ends
                    // the loop and leaves the later keys untouched.
                    case ErrorCode.ObjectNotFound:
                        break;

                    default:
                        throw new AldatorException("touch metadata", (int)response, appKey.ToString());
                }

            }
        }

        /// <summary>
        /// This method is used to list all the InvocationGrid configuration objects in the grid.
        /// </summary>
        /// <param name="conn">A GridConnection object that is used to submit the request to the grid.</param>
        public static IEnumerable<InvocationGrid> GetInvocationGrids(GridConnection conn)
        {
            // This is an iterator, so the key list is read only when enumeration starts, and read
            // errors surface from MoveNext rather than from this call.
            var igDescriptorKeysInGrid = GetIgObjectKeys(conn);
            foreach (var igDescriptorKey in igDescriptorKeysInGrid)
            {
                // The list can hold keys of other kinds; only descriptor keys are read and
                // yielded.
                if (!igDescriptorKey.IsBootstrappedIgKey())
                    continue;

                var response = conn.Store.Read(igDescriptorKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                    keyList: null,
                    mmfKey: null);

                switch (response.ErrorCode)
                {
                    // A descriptor removed after the list was read is skipped instead of failing
                    // the enumeration.
                    case ErrorCode.ObjectNotFound:
                        continue;
                    case ErrorCode.Success:
                        break;
                    default:
                        throw AldatorException.GetException("read IG object", (int)response.ErrorCode, igDescriptorKey.ToString());
                }

                // Descriptors are read and deserialized one at a time, as the caller advances.
                yield return InvocationGrid.Deserialize(response.ObjectData);
            }
        }

        /// <summary>
        /// Returns the well known ObjectKeys for the "objects" stored in the grid for IG configuration.
        /// </summary>
        private static ObjectKeyCollection GetIgObjectKeys(GridConnection conn)
        {
            // Builds the fixed key of the stored list object; these constants must stay exactly as
            // they are for the list to be found.
            byte[] value = new byte[ObjectKey.KeyLength];
            Array.Copy(BitConverter.GetBytes(3183289380), 0, value, 0, 4);
            var readKey = new ObjectKey(805306368, value, ObjectKeyFlags.None, 0);

            var response = conn.Store.Read(readKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                keyList: null,
                mmfKey: null);

            switch (response.ErrorCode)
            {
                case ErrorCode.Success:
                    return new ObjectKeyCollection(response.ObjectData, true);
                // With no list stored, an empty collection is returned, so listing yields nothing
                // instead of throwing.
                case ErrorCode.ObjectNotFound:
                    return ObjectKeyCollection.Empty;
                default:
                    throw AldatorException.GetException("read IG list", (int)response.ErrorCode, readKey.ToString());
            }
        }

        /// <summary>
        /// Place a zip file into Service store using IG ID.
        /// </summary>
        private static ObjectKey StoreZipInService(string pathToZip, uint igId, GridConnection conn)
        {
            // The file is read twice: streamed once for the hash, then loaded whole into memory
            // for the upload if one is needed.
            byte[] zipHash;
            using (var zipStream = new FileStream(pathToZip, FileMode.Open, FileAccess.Read))
            using (var sha = SHA256.Create())
            {
                zipHash = sha.ComputeHash(zipStream);
            }

            // Key will factor in hash of zipped archive.
            var returnKey = CreateZipObjKey(igId, zipHash);

            // Check to see if an archive with this hash is already stored; if so then we don't need to send the file again.
            var metaResponse = conn.Store.GetMetadata(returnKey);
            // The same igId and the same archive bytes give the same key, so redeploying an
            // unchanged archive finds it here and skips the upload.
            if (metaResponse.ErrorCode == ErrorCode.Success)
                return returnKey;
            else if (metaResponse.ErrorCode == ErrorCode.ObjectNotFound)
            {
                // The whole archive is loaded into memory before the Put.
                MemoryStream ms = new MemoryStream(File.ReadAllBytes(pathToZip));

                CreatePolicy createPolicy = new CreatePolicy(TimeSpan.Zero, TimeoutType.Sliding,
                    PreemptionPriority.Normal, GeoServerPushPolicy.Disabled, GeoServerPullPolicy.Disabled, GeoServerCoherencyPolicy.NoAutoRefresh, TimeSpan.Zero,
                    BackingStoreMode.None, TimeSpan.Zero, null, null);

                var putResp = conn.Store.Put(returnKey, VersionToken.Empty, LockToken.Empty, ms, null, null, PutFlags.None, createPolicy);
                // ObjectAlreadyExists counts as success: another client stored this key between
                // the metadata check and the Put, and an equal key means an equal archive hash.
                if (putResp.ErrorCode == ErrorCode.ObjectAlreadyExists ||
                    putResp.ErrorCode == ErrorCode.Success)
                {
                    return returnKey;
                }
                else
                    throw AldatorException.GetException("deploy zip file through store", (int)putResp.ErrorCode, pathToZip);
            }
            else
                throw AldatorException.GetException("determine existence of zip file in store", (int)metaResponse.ErrorCode, pathToZip);
        }

        /// <summary>
        /// Reads back the archive that StoreZipInService stored, using the key kept in the
        /// descriptor's CodeLocation.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static byte[] RetrieveZipFile(InvocationGrid ig, GridConnection conn)
        {
            // Reverses the encoding done in DeployZipThroughService, turning the base64 text back
            // into the key's bytes.
            byte[] codeLocationKey = Convert.FromBase64String(ig.CodeLocation);
            if (codeLocationKey.Length != ObjectKey.Size)
                throw new InvalidOperationException("Expecting key to zip file to be 40 bytes.");

            ObjectKey zipFileKey = new ObjectKey(codeLocationKey, 0, ObjectKey.Size);

            var readFileResponse = conn.Store.Read(zipFileKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                    keyList: null,
                    mmfKey: null);
            // Every failure, not found included, becomes an exception; there is no empty result.
            if (readFileResponse.ErrorCode == ErrorCode.Success)
            {
                return readFileResponse.ObjectData;
            }
            else
                throw AldatorException.GetException("read zip file from store", (int)readFileResponse.ErrorCode, ig.Name);
        }

        private static ObjectKey CreateZipObjKey(uint igId, byte[] zipHash)
        {
            if (zipHash == null)
                throw new ArgumentNullException(nameof(zipHash));
            // SHA-256 yields 32 bytes, and only the first 28 fit after the 4-byte ID in the
            // 32-byte value, so the last 4 hash bytes are dropped.
            if (zipHash.Length < 28)
                throw new ArgumentException("hash must be at least 28 bytes", nameof(zipHash));

            byte[] keyValue = new byte[ObjectKey.KeyLength];
            // BitConverter follows the running machine's byte order; on a little-endian machine
            // igId 1 fills bytes 0 to 3 with 01 00 00 00, and hash bytes 0 to 27 then fill bytes 4
            // to 31.
            Array.Copy(BitConverter.GetBytes(igId), 0, keyValue, 0, 4);
            Array.Copy(zipHash, 0, keyValue, 4, 28);

            // Key type 0x30000005
            const uint keyType = 805306373;

            return new ObjectKey(keyType, keyValue, ObjectKeyFlags.HighPriority, 0);
        }

        /// <summary>
        /// Retrieves the InvocationGrid object stored in the Service.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static InvocationGrid RetrieveInvocationGridObject(GridConnection conn, uint igId)
        {
            // Takes the numeric ID directly, unlike StopIG, which derives it from a name.
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));

            var igKey = new ObjectKey(igId, IgWorkerType.BootstrappedDelegates);
            var readResponse = conn.Store.Read(igKey, LockToken.Empty, VersionToken.Empty, ReadFlags.None,
                    keyList: null,
                    mmfKey: null);

            switch (readResponse.ErrorCode)
            {
                case ErrorCode.Success:
                    return InvocationGrid.Deserialize(readResponse.ObjectData);

                // A missing descriptor is an exception here, whereas GetInvocationGrids silently
                // skips it.
                case ErrorCode.ObjectNotFound:
                    throw new ObjectNotFoundException("read IG object", igId.ToString());

                default:
                    throw AldatorException.GetException("read IG object", (int)readResponse.ErrorCode, igKey.ToString());
            }
        }

        /// <summary>
        /// Probes readiness with an InvokeOnce of the ready operation addressed by the grid's name,
        /// where FailureCount 0 means every worker answered. Any exception leaving the loop, the
        /// timeouts it raises included, removes the descriptor and is rethrown.
        /// </summary>
        private static void WaitForGridWorkerStartup(GridConnection conn, InvocationGrid ig)
        {
            try
            {
                int retry;
                for (retry = 0; retry <= MaxReadinessRetries; ++retry)
                {
                    Thread.Sleep(DelayBetweenGridReadinessProbes);

                    try
                    {
                        // Invoke once for "IG Ready operation" on all enabled workers
                        var invokeOnceResp = conn.InvokeOnce(ig.Name, IgReadyInvokeOnceHandler.IgReadyOperationName, null, InvokeOnceTimeout);
                        // One fully successful probe ends the wait; a probe with failures before
                        // the last try just loops to the next sleep.
                        if (invokeOnceResp.FailureCount == 0)
                        {
                            return; // success
                        }
                        else if (retry == MaxReadinessRetries)
                        {
                            // On the last try only, a null ResultObject is reported as no workers
                            // started, and a non-null one as some workers failing.
                            StringBuilder timeoutMessage = new StringBuilder();
                            if (invokeOnceResp.ResultObject == null)
                            {
                                timeoutMessage.Append("No workers started.");
                            }
                            else
                            {
                                timeoutMessage.Append("One or more InvocationGrid workers failed to start.");
                            }
                            throw new TimeoutException(timeoutMessage.ToString());
                        }
                    }
                    catch (NotReadyException e)
                    {
                        // Retry after a delay
                        if (retry == MaxReadinessRetries)
                        {
                            // NotReadyException on earlier tries is swallowed and retried; on the
                            // last try it becomes the inner exception of a TimeoutException.
                            throw new TimeoutException("Timed out waiting for InvocationGrid to become ready", e);
                        }
                    }
                } // for
            } // try
            catch (Exception)
            {
                try
                {
                    // IG worker likely never started; clean up IG definition for this failed deployment.
                    var igKey = new ObjectKey(ig.ID, IgWorkerType.BootstrappedDelegates);
                    // Only the descriptor is removed, so for the zip path the uploaded archive
                    // object stays in the store.
                    conn.Store.Remove(igKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);
                }
                catch
                {
                }

                // Errors from the cleanup are swallowed, so the caller sees the original exception
                // with its stack trace intact.
                throw;
            }
        }
    }

    /// <summary>
    /// Options used when starting an invocation grid.
    /// </summary>
    public class InvocationGridOptions
    {
        /// <summary>
        /// Enables support for simulation to be delivered to InvocationGridWorkers created
        /// with this invocation grid. If true, the AldaTor Controller will deliver simulation
        /// events to each worker at the period given by InvocationGridConfig.SimulationIterationSizeMS.
        /// <para />
        /// To prepare InvocationGridWorkers for simulation, provide an EventHandler created by wrapping
        /// the <see cref="IInvocationGridWorker.InitializeSimulation(in SimulationInfo info)"/> method in InvocationGridStartup.Start(), usually as a lambda expression.
        /// </summary>
        public bool EnableSimulationSupport { get; set; }

        public InvocationGridOptions() { }
        /// <summary>
        /// A single shared instance, used by every overload that takes no options; its property is
        /// settable, so changing it affects all of those calls.
        /// </summary>
        public static readonly InvocationGridOptions Default = new InvocationGridOptions();
    }

    /// <summary>
    /// Invocation grid sends this to IIgStartup.RunSimulation.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RunSimulationEventArgs : EventArgs
    {
        /// <summary>
        /// The fixed timestep interval in milliseconds between successive calls to RunSimulation.
        /// </summary>
        public uint SimulationIterationSizeMS { get; internal set; }

        /// <summary>
        /// Current simulator timestamp on this invocation grid in milliseconds.
        /// </summary>
        public ulong SimulationTime { get; internal set; }

        /// <summary>
        /// Reserved.
        /// </summary>
        public uint SimulationFlags { get; internal set; }
    }
}
