/*
 * Serves the service's management calls over gRPC on the loopback address. Through these calls a
 * local client can switch the HID driver, record the paired phone, set on-behalf registration,
 * point the service at another server and flip SSL skipping. Almost every handler first changes
 * the shared Service.GlobalConfig in memory and then writes it with Save, so a failed Save leaves
 * memory and file apart. Failures come back as a reply with Success false and the exception text,
 * except in GetConfig and ToggleSkipSSL, which throw an RpcException with status Internal. The
 * constructor only builds the server; nothing listens until Start is called.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using ServiceManagerGRPC;
using Service.Configuration;
using ServerApi.AccessKey;
using ServerApi.SmartPhone;
using Service.Utilities;
using SmartPhoneApi = ServerApi.SmartPhone.SmartPhoneApi;
using AccessKeyApi = ServerApi.AccessKey.AccessKeyApi;
using Encryption;
using Logger;
using Fido.CTAP;
using Service.Event;
using Constants = DaldaBexVirtualHidAPI.Constants;
using DecryptException = Encryption.Exceptions.DecryptException;
using DaldaBexVirtualHidAPI;

namespace Service.ServiceManager
{
    #region RPC Service
    /// <summary>
    /// Calls not overridden here fall through to the generated base class, which answers them with
    /// status Unimplemented.
    /// </summary>
    internal class GrpcService : ServiceManagerGRPC.ServiceManager.ServiceManagerBase
    {
        public readonly int GrpcPort;
        public readonly Grpc.Core.Server Server;
        public GrpcService(int port)
        {
            GrpcPort = port;
            // Only connections from this machine are accepted, and without TLS. With port 0 the
            // system picks a free port, which the ServerPort reports as BoundPort after Start,
            // while GrpcPort stays 0.
            Server = new Grpc.Core.Server
            {
                Services = { ServiceManagerGRPC.ServiceManager.BindService(this) },
                Ports = { new Grpc.Core.ServerPort("127.0.0.1", GrpcPort, Grpc.Core.ServerCredentials.Insecure) }
            };
        }
        public void Start()
        {
            // Binding happens here, not in the constructor, so a port already in use shows up as
            // an exception from Start.
            Server.Start();
        }

        public override Task<DriverStatusResponse> DisableDriver(EmptyRequest request, ServerCallContext context)
        {
            try
            {
                // A false from Disable and an exception both give Success false; unlike the other
                // handlers, the exception is not logged here.
                if (Service.Driver.Disable())
                    return Task.FromResult(new DriverStatusResponse() { Success = true, Message = "OK" });

                return Task.FromResult(new DriverStatusResponse() { Success = false, Message = "Could not disable driver." });
            }
            catch (Exception e)
            {
                return Task.FromResult(new DriverStatusResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<DriverStatusResponse> EnableDriver(EmptyRequest request, ServerCallContext context)
        {
            try
            {
                if (Service.Driver.Enable())
                    return Task.FromResult(new DriverStatusResponse() { Success = true, Message = "OK" });

                // Any false from Enable is reported to the client as a missing driver, whatever
                // the cause was.
                return Task.FromResult(new DriverStatusResponse() { Success = false, Message = "Driver is not installed. Please try reinstalling the pairing tool." });
            }
            catch (Exception e)
            {
                Log.Error(e.Message ?? "");
                return Task.FromResult(new DriverStatusResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<UpdateDeviceInfoResponse> UpdateDeviceInfo(Device request, ServerCallContext context)
        {
            try
            {
                // The text "null", not a null reference, is how the client asks to unpair. Any
                // other ID, even an empty one, is stored as a new paired device stamped with the
                // local time.
                if (request.DeviceID == "null")
                {
                    Service.GlobalConfig.PairedDevice = null;
                }
                else
                {
                    Service.GlobalConfig.PairedDevice = new Config.Device
                    {
                        DeviceID = request.DeviceID,
                        Model = request.Model,
                        Name = request.Name,
                        PairedAt = DateTime.Now,
                    };
                }
                // Save runs after the in-memory change, so if it throws, the new pairing stays in
                // memory while the client is told it failed.
                Service.GlobalConfig.Save();

                return Task.FromResult(new UpdateDeviceInfoResponse() { Success = true, Message = "OK" });

            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return Task.FromResult(new UpdateDeviceInfoResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<ConfigResponse> GetConfig(EmptyRequest request, ServerCallContext context)
        {
            // Each nested section is sent only when the config has it and stays null otherwise.
            // Dates go out as DateTime.ToString text in the service's current culture, so the
            // client must parse that format.
            ConfigResponse configResponse = new ConfigResponse();
            try
            {
                OBRData OBR = null;
                if(Service.GlobalConfig.OBR != null) { OBR = new OBRData()
                {
                    OBRToken = Service.GlobalConfig.OBR.AccessToken,
                    UserName = Service.GlobalConfig.OBR.UserName,
                    ActivatedAt = Service.GlobalConfig.OBR.ActivatedAt.ToString()
                }; }

                Device pairedDevice = null;
                if (Service.GlobalConfig.PairedDevice != null) { pairedDevice = new Device()
                {
                    DeviceID = Service.GlobalConfig.PairedDevice.DeviceID,
                    Model = Service.GlobalConfig.PairedDevice.Model,
                    PairedAt = Service.GlobalConfig.PairedDevice.PairedAt.ToString(),
                    Name = Service.GlobalConfig.PairedDevice.Name
                }; }

                DevSettings devSettings = null;
                if (Service.GlobalConfig.Dev != null) { devSettings = new DevSettings()
                {
                    Offline = Service.GlobalConfig.Dev.Offline,
                    ServerAddress = Service.GlobalConfig.Dev.ServerAddress
                }; }

                // IsDriverEnabled asks the driver at call time rather than reading a stored value.
                configResponse = new ConfigResponse {
                    AppID = Service.GlobalConfig.AppID,
                    Token = Service.GlobalConfig.Token,
                    IsDriverEnabled = Service.Driver.IsEnable(),
                    OBR = OBR,
                    PairedDevice = pairedDevice,
                    Dev = devSettings
                };

            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                // Here errors reach the client as a gRPC status, not as a reply body.
                throw new RpcException(new Status(StatusCode.Internal, e.Message));
            }

            
            return Task.FromResult(configResponse);
        }

        public override Task<EnableOBRResponse> EnableOBR(EnableOBRRequest request, ServerCallContext context)
        {
            try
            {
                // Any earlier on-behalf registration is replaced whole, with ActivatedAt set to
                // the local time of this call.
                Service.GlobalConfig.OBR = new Config.OnBehalfeRegisteration
                {
                    AccessToken = request.AccessToken,
                    UserName = request.Username,
                    ActivatedAt = DateTime.Now
                };
                Service.GlobalConfig.Save();

                return Task.FromResult(new EnableOBRResponse() { Success = true, Message = "OK" });
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return Task.FromResult(new EnableOBRResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<DisableOBRResponse> DisableOBR(EmptyRequest request, ServerCallContext context)
        {
            try
            {
                Service.GlobalConfig.OBR = null;
                Service.GlobalConfig.Save();

                return Task.FromResult(new DisableOBRResponse() { Success = true, Message = "OK" });
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return Task.FromResult(new DisableOBRResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<StatusResponse> SetDevMode(DevModeRequest request, ServerCallContext context)
        {
            try
            {
                // Dev is set in memory before the server is contacted. If the init request fails,
                // the new address stays in memory while AppID and Token keep the old server's
                // values. Offline is kept as the text the client sent: NetworkConnectionMonitor
                // treats "offline" and "online" specially and probes the server for any other
                // value.
                Service.GlobalConfig.Dev = new Config.Development
                {
                    ServerAddress = request.ServerAddress,
                    Offline = request.Offline
                };

                string serverAddress = request.ServerAddress;

                // The current SkipSSL setting is passed on, so a ToggleSkipSSL done before this
                // call applies to the init request.
                AccessKeyApi api = new AccessKeyApi(serverAddress, null, Utils.GetProxy(), Service.GlobalConfig.SkipSSL);
                // Registers this installation with the new server, sending the application version
                // and the public key of the named ECDsaCrypto key. The answer's AppID, Token and
                // PublicKey replace the stored ones, and only then is everything saved together.
                ServerApi.AccessKey.InitResponse response = api.InitRequest(Utils.GetApplicationVersion(), new ECDsaCrypto("com.daldabex.ecdh.default").PublicKey);

                Service.GlobalConfig.AppID = response.AppID;
                Service.GlobalConfig.Token = response.Token;
                Service.GlobalConfig.ServerPublicKey = response.PublicKey;
                Service.GlobalConfig.Save();

                return Task.FromResult(new StatusResponse() { Success = true, Message = "OK" });
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                return Task.FromResult(new StatusResponse() { Success = false, Message = e.Message });
            }
        }

        public override Task<ConfigResponse> ToggleSkipSSL(EmptyRequest request, ServerCallContext context)
        {
            ConfigResponse configResponse = new ConfigResponse();
            try
            {
                // Each call inverts the stored value, so two calls in a row restore it; the new
                // value is saved before the reply is built.
                Service.GlobalConfig.SkipSSL = !Service.GlobalConfig.SkipSSL;
                Service.GlobalConfig.Save();

                // OBR, PairedDevice and Dev are sent as null here, so this reply carries only the
                // IDs, the driver state and the new SkipSSL; GetConfig returns those sections.
                configResponse = new ConfigResponse
                {
                    AppID = Service.GlobalConfig.AppID,
                    Token = Service.GlobalConfig.Token,
                    IsDriverEnabled = Service.Driver.IsEnable(),
                    OBR = null,
                    PairedDevice = null,
                    Dev = null,
                    SkipSSL = Service.GlobalConfig.SkipSSL
                };

            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                throw new RpcException(new Status(StatusCode.Internal, e.Message));
            }

            return Task.FromResult(configResponse);
        }

    }
    #endregion
}
