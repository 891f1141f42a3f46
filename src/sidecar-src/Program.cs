/*
 * Runs one request per launch. It checks the parent process, reads a single JSON command from
 * standard input until the stream ends, and passes it by action to a TpmKeyService call. Each
 * answer is one JSON line on standard output. Errors are fixed strings, and exception text never
 * reaches the caller. The setup, decrypt, update and delete-key handlers check again that the
 * parent is alive just before they touch the key. If it is not, they end the process with
 * Environment.Exit(1).
 */
using System;
using System.Text.Json;

namespace HwKey
{
    class Program
    {
        /// <summary>
        /// Shared error text for failures whose cause is not reported; check-bio also returns it as
        /// Data, with Success true, when the service is unavailable.
        /// </summary>
        private const string GENERIC_ERROR_MESSAGE = "not available";

        /// <summary>
        /// The return value is the exit code. It is 0 when ProcessCommand returns, even if the
        /// handler reported a failure, and also when standard input cannot be read. It is 1 for
        /// rejected startup, input or dispatch errors. Handlers that find the parent gone exit with
        /// 1 directly.
        /// </summary>
        static int Main(string[] args)
        {
            VerifyBuildConfiguration();

            // Checked before anything is read from standard input, so a rejected launch gets only
            // the generic failure line.
            if (!ParentVerifier.VerifyParentProcess())
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return 1;
            }

            // Capture parent PID at startup
            int parentPid = ProcessMonitor.GetParentProcessId();
            
            // Fail-closed: exit immediately if parent PID cannot be determined
            if (parentPid < 0 || !ProcessMonitor.IsParentAlive(parentPid))
            {
                // A -1 from GetParentProcessId fails the first test; a positive ID must also pass
                // IsParentAlive, so a parent that has already exited stops the run here.
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return 1;
            }

            string inputJson = null;
            // ReadToEnd blocks until the parent closes its end of the pipe, so the caller must
            // close standard input after writing the command; only one command is read per run.
            try 
            {
                // Use Console.In.ReadToEnd() to read entire input stream
                inputJson = Console.In.ReadToEnd();
            }
            catch
            {
                // Input stream closed or cannot be read
                Console.WriteLine("Sidecar Ready (Waiting for STDIN)");
                return 0; // Exit gracefully, not an error
            }

            // Whitespace-only input is treated the same as no input.
            if (string.IsNullOrWhiteSpace(inputJson))
            {
                SendResponse(new Response { Success = false, Error = "No input provided" });
                return 1;
            }

            Command command = null;
            try 
            {
                // Deserialization uses the type metadata from CommandJsonContext; malformed JSON
                // throws and is answered with "Invalid JSON command".
                command = JsonSerializer.Deserialize<Command>(inputJson, CommandJsonContext.Default.Command);
            } 
            catch 
            {
                SendResponse(new Response { Success = false, Error = "Invalid JSON command" });
                return 1;
            }
            
            // The JSON literal null is valid input and deserializes to a null command, which this
            // check rejects.
            if (command == null)
            {
                SendResponse(new Response { Success = false, Error = "Invalid command" });
                return 1;
            }
            
            // Action is required here; Data and Reason are checked later by the handlers that use
            // them.
            if (string.IsNullOrEmpty(command.Action))
            {
                SendResponse(new Response { Success = false, Error = "Invalid command" });
                return 1;
            }

            try
            {
                ProcessCommand(command);
            }
            catch
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return 1;
            }
            finally
            {
                // Zero any sensitive strings only
                SecureMemory.ZeroString(ref inputJson);
            }

            return 0;
        }

        private static void VerifyBuildConfiguration()
        {
        }

        private static void ProcessCommand(Command command)
        {
            // One service instance per run; it is disposed when the switch finishes, which
            // releases any key handle it opened.
            using (var tpmService = new TpmKeyService())
            {
                // Matching is case-insensitive: "Decrypt" and "DECRYPT" both select the decrypt
                // case.
                switch (command.Action.ToLowerInvariant())
                {
                    case "setup":
                        HandleSetup(command, tpmService);
                        break;
                        
                    case "decrypt":
                        HandleDecrypt(command, tpmService);
                        break;
                        
                    case "update":
                        HandleUpdate(command, tpmService);
                        break;
                        
                    case "check-bio":
                        HandleCheckBio(tpmService);
                        break;
                        
                    case "biometric-type":
                        HandleBiometricType(tpmService);
                        break;
                        
                    case "check-enrollment":
                        HandleCheckEnrollment(tpmService);
                        break;
                        
                    case "delete-key":
                        HandleDeleteKey(tpmService);
                        break;
                        
                    // An unknown action is answered with a failure, but Main still returns 0
                    // because no exception is thrown.
                    default:
                        SendResponse(new Response { Success = false, Error = "Unknown Action" });
                        break;
                }
            }
        }

        /// <summary>
        /// Data carries the base64 secret to encrypt; the returned Data is the base64 encrypted
        /// blob that a later decrypt request expects.
        /// </summary>
        private static void HandleSetup(Command command, TpmKeyService tpmService)
        {
            if (string.IsNullOrEmpty(command.Data))
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return;
            }

            try
            {
                // Validate parent process is still alive
                int currentParentPid = ProcessMonitor.GetParentProcessId();
                // A failed lookup gives -1, and IsParentAlive(-1) returns false, so both a lost
                // parent ID and a dead parent end the process here after the failure line.
                if (!ProcessMonitor.IsParentAlive(currentParentPid))
                {
                    SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                    Environment.Exit(1);
                    return;
                }

                string encryptedBlob = tpmService.EncryptPdk(command.Data);

                SendResponse(new Response { Success = true, Data = encryptedBlob });
            }
            catch (OperationCanceledException ex) when (ex.Message.Contains("USER_CANCELLED"))
            {
                // Cancellations whose message contains USER_CANCELLED are reported with that code,
                // so the caller can tell them apart; any other exception gets the generic message.
                SendResponse(new Response { Success = false, Error = "USER_CANCELLED" });
            }
            catch (Exception)
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
            }
        }

        /// <summary>
        /// Data is the base64 encrypted blob. Reason, when set, is the message shown in the Windows
        /// Hello prompt, and DecryptPdk uses "sign in" when it is blank.
        /// </summary>
        private static void HandleDecrypt(Command command, TpmKeyService tpmService)
        {
            if (string.IsNullOrEmpty(command.Data))
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return;
            }

            try
            {
                // Validate parent process is still alive
                int currentParentPid = ProcessMonitor.GetParentProcessId();
                if (!ProcessMonitor.IsParentAlive(currentParentPid))
                {
                    SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                    Environment.Exit(1);
                    return;
                }

                string base64Pdk = tpmService.DecryptPdk(command.Data, command.Reason);
                
                // Double-check parent is still alive before returning Shadow_Key
                int finalParentPid = ProcessMonitor.GetParentProcessId();
                // The verification prompt waits on the user, so the parent is checked again after
                // decryption. If it has gone, the process exits without writing any response, and
                // the decrypted value never reaches standard output.
                if (finalParentPid < 0 || !ProcessMonitor.IsParentAlive(finalParentPid))
                {
                    // Parent died during operation, force exit
                    Environment.Exit(1);
                    return;
                }

                SendResponse(new Response { Success = true, Data = base64Pdk });
            }
            catch (OperationCanceledException ex) when (ex.Message.Contains("USER_CANCELLED"))
            {
                SendResponse(new Response { Success = false, Error = "USER_CANCELLED" });
            }
            catch (Exception)
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
            }
        }

        private static void HandleUpdate(Command command, TpmKeyService tpmService)
        {
            if (string.IsNullOrEmpty(command.Data))
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                return;
            }

            try
            {
                // Validate parent process is still alive
                int currentParentPid = ProcessMonitor.GetParentProcessId();
                if (!ProcessMonitor.IsParentAlive(currentParentPid))
                {
                    SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                    Environment.Exit(1);
                    return;
                }

                // UpdatePdk encrypts the new value the same way setup does and produces a fresh
                // blob that replaces the caller's stored one.
                string encryptedBlob = tpmService.UpdatePdk(command.Data);

                SendResponse(new Response { Success = true, Data = encryptedBlob });
            }
            catch
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
            }
        }

        private static void HandleCheckBio(TpmKeyService tpmService)
        {
            try
            {
                bool available = tpmService.IsAvailable();
                // Success is true whether or not the service is available; the answer is in Data,
                // either "available" or the generic message.
                SendResponse(new Response { Success = true, Data = available ? "available" : GENERIC_ERROR_MESSAGE });
            }
            catch
            {
                SendResponse(new Response { Success = true, Data = GENERIC_ERROR_MESSAGE });
            }
        }

        private static void HandleBiometricType(TpmKeyService tpmService)
        {
            try
            {
                // The type comes from availability alone: "windowshello" when the verifier reports
                // Available, otherwise "none".
                string type = tpmService.IsAvailable() ? "windowshello" : "none";
                SendResponse(new Response { Success = true, Data = type });
            }
            catch
            {
                SendResponse(new Response { Success = true, Data = "none" });
            }
        }

        private static void HandleCheckEnrollment(TpmKeyService tpmService)
        {
            try
            {
                string status = tpmService.GetEnrollmentStatus();
                SendResponse(new Response { Success = true, Data = status });
            }
            catch
            {
                // Uses "not_available" with an underscore, matching GetEnrollmentStatus's own
                // failure value rather than the generic message.
                SendResponse(new Response { Success = true, Data = "not_available" });
            }
        }

        private static void HandleDeleteKey(TpmKeyService tpmService)
        {
            try
            {
                // Validate parent process is still alive
                int currentParentPid = ProcessMonitor.GetParentProcessId();
                if (!ProcessMonitor.IsParentAlive(currentParentPid))
                {
                    SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
                    Environment.Exit(1);
                    return;
                }

                // DeleteKey swallows its own errors, so this path reports success even when no key
                // existed.
                tpmService.DeleteKey();
                SendResponse(new Response { Success = true, Data = "Key deleted successfully" });
            }
            catch
            {
                SendResponse(new Response { Success = false, Error = GENERIC_ERROR_MESSAGE });
            }
        }

        /// <summary>
        /// Each response is a single JSON line, and flushing pushes it through the pipe at once.
        /// </summary>
        private static void SendResponse(Response response)
        {
            try
            {
                string json = JsonSerializer.Serialize(response, ResponseJsonContext.Default.Response);
                Console.WriteLine(json);
                Console.Out.Flush();
            }
            catch
            {
                // A hand-written fallback of the same shape, used if serialization throws.
                Console.WriteLine("{\"success\":false,\"error\":\"not available\"}");
                Console.Out.Flush();
            }
        }
    }
}
