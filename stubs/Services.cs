// Stand-in for Unity Gaming Services (Core, Authentication, Relay, Vivox): plain in-process servers whose tasks complete at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static Task InitializeAsync() => Task.CompletedTask;
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();
        public string PlayerId { get; private set; }

        public Task SignInAnonymouslyAsync()
        {
            PlayerId = Guid.NewGuid().ToString("N");
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class RelayServer
    {
        public string IpV4;
        public int Port;
    }

    public class Allocation
    {
        public Guid AllocationId;
        public byte[] AllocationIdBytes, Key, ConnectionData;
        public RelayServer RelayServer;
    }

    public class JoinAllocation : Allocation
    {
        public byte[] HostConnectionData;
    }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message) { }
    }

    // Allocations are kept in a file in the temp folder, so that another running game can join a code.
    public class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();
        static readonly string file = Path.Combine(Path.GetTempPath(), "relay-allocations.txt");
        readonly Random random = new Random();
        readonly Dictionary<Guid, Allocation> allocations = new Dictionary<Guid, Allocation>();

        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            Allocation allocation = New<Allocation>(random.Next(7000, 8000));
            allocations[allocation.AllocationId] = allocation;
            return Task.FromResult(allocation);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            Allocation allocation = allocations[allocationId];
            string code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray());
            File.AppendAllLines(file, new[] { $"{code} {allocation.RelayServer.Port} {Convert.ToBase64String(allocation.ConnectionData)}" });
            return Task.FromResult(code);
        }

        /// <summary>
        /// The shared file is only ever appended to, so a code from an earlier run still joins,
        /// whereas a Relay join code stops working once its allocation ends.
        /// </summary>
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            string[] host = (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Select(l => l.Split(' '))
                .FirstOrDefault(l => l[0].Equals(joinCode, StringComparison.OrdinalIgnoreCase));
            if (host == null)
                return Task.FromException<JoinAllocation>(new RelayServiceException("Not Found: join code not found"));
            JoinAllocation allocation = New<JoinAllocation>(int.Parse(host[1]));
            allocation.HostConnectionData = Convert.FromBase64String(host[2]);
            return Task.FromResult(allocation);
        }

        T New<T>(int port) where T : Allocation, new()
        {
            Guid id = Guid.NewGuid();
            byte[] key = new byte[16], data = new byte[16];
            random.NextBytes(key);
            random.NextBytes(data);
            return new T { AllocationId = id, AllocationIdBytes = id.ToByteArray(), Key = key, ConnectionData = data, RelayServer = new RelayServer { IpV4 = "127.0.0.1", Port = port } };
        }
    }
}

namespace Unity.Services.Vivox
{
    public enum ChatCapability { TextAndAudio, TextOnly, AudioOnly }

    public enum AudioFadeModel { None, InverseByDistance, LinearByDistance, ExponentialByDistance }

    public class LoginOptions
    {
        public string DisplayName;
    }

    public class Channel3DProperties
    {
        /// <summary>
        /// All four arguments are dropped, unlike Vivox, which applies them to the channel's audio.
        /// </summary>
        public Channel3DProperties(int audibleDistance, int conversationalDistance, float audioFadeIntensityByDistance, AudioFadeModel audioFadeModel) { }
    }

    public class VivoxInputDevice
    {
        public string DeviceName;
    }

    public class VivoxOutputDevice
    {
        public string DeviceName;
    }

    // Logs logins, channel joins and device changes; keeps the last position sent to each channel.
    public class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();
        public bool IsLoggedIn { get; private set; }
        public readonly Dictionary<string, Vector3> positions = new Dictionary<string, Vector3>();
        /// <summary>
        /// Fixed device names, unlike Vivox, which lists the machine's own devices.
        /// </summary>
        public IReadOnlyList<VivoxInputDevice> AvailableInputDevices { get; } =
            new[] { new VivoxInputDevice { DeviceName = "Default Microphone" }, new VivoxInputDevice { DeviceName = "Headset Microphone" } };
        public IReadOnlyList<VivoxOutputDevice> AvailableOutputDevices { get; } =
            new[] { new VivoxOutputDevice { DeviceName = "Default Speakers" }, new VivoxOutputDevice { DeviceName = "Headset Earphones" } };

        public Task InitializeAsync() => Task.CompletedTask;

        public Task LoginAsync(LoginOptions options)
        {
            IsLoggedIn = true;
            return Done("Vivox: logged in as " + options.DisplayName);
        }

        public Task LogoutAsync()
        {
            IsLoggedIn = false;
            positions.Clear();
            return Task.CompletedTask;
        }

        public Task SetActiveInputDeviceAsync(VivoxInputDevice device) => Done("Vivox: input device " + device.DeviceName);

        public Task SetActiveOutputDeviceAsync(VivoxOutputDevice device) => Done("Vivox: output device " + device.DeviceName);

        public Task JoinPositionalChannelAsync(string channelName, ChatCapability capability, Channel3DProperties properties)
        {
            positions[channelName] = Vector3.zero;
            return Done("Vivox: joined positional channel " + channelName);
        }

        public void Set3DPosition(GameObject participant, string channelName, bool allowPanning) => positions[channelName] = participant.transform.position;

        static Task Done(string log)
        {
            Debug.Log(log);
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Multiplayer { }

namespace UnityEngine.SceneManagement { }
