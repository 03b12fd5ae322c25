using System;
using System.Net;
using System.Net.Sockets;

namespace BusinessLayer.Utils
{
	/// <summary>
	/// Get the current time from an NTP server
	/// </summary>
	public class NTPClientHelper
	{
		/// <summary>
		/// NtpClient - query an NTP server for the time
		/// </summary>
		public class NtpClient
		{
			/// <summary>
			/// Get the time from an NTP server
			/// </summary>
			/// <returns>The current time. If the time could not be fetched, the current computer time is returned instead</returns>
			public static DateTime GetNetworkTime()
			{
				// The server is a setting (appSettings "NtpServer"), so runs and tests point it at this machine.
				return GetNetworkTime(System.Configuration.ConfigurationManager.AppSettings["NtpServer"] ?? "time.windows.com");
			}

			/// <summary>
			/// Get the time from an NTP server
			/// </summary>
			/// <param name="ntpServer">The address of the NTP server to connect to</param>
			/// <returns>The current time. If the time could not be fetched, the current computer time is returned instead</returns>
			public static DateTime GetNetworkTime(string ntpServer)
			{
				try
				{
					// Only the first resolved address is tried. Any failure, including a timeout,
					// falls back to local time.
					IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;

					if (addresses == null || addresses.Length == 0)
					{
						throw new ArgumentException("Could not resolve ip address from '" + ntpServer + "'.", "ntpServer");
					}

					return GetNetworkTime(new IPEndPoint(addresses[0], 123));
				}
				catch
				{
					return DateTime.Now;
				}
			}

			/// <summary>
			/// Get the time from an NTP server
			/// </summary>
			/// <param name="ep">The NTP server to connect to</param>
			/// <returns>The current time</returns>
			public static DateTime GetNetworkTime(IPEndPoint ep)
			{
				// An IPv4 socket is used, so an IPv6 first address makes the request fail and
				// falls back to local time.
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// The wait for a reply is capped at 3 seconds so an unreachable server cannot
				// block the call indefinitely.
				socket.ReceiveTimeout = 3000;
				socket.Connect(ep);

				byte[] ntpData = new byte[48];
				// The first byte, 0x1B, sets leap indicator 0, version 3 and mode 3 (client); all
				// the other bytes of the 48-byte request are zero.
				ntpData[0] = 0x1B;
				for (int i = 1; i < 48; i++)
				{
					ntpData[i] = 0;
				}

				socket.Send(ntpData);
				socket.Receive(ntpData);
				// The transmit timestamp starts at byte 40: 4 bytes of whole seconds and then 4
				// bytes of binary fraction, in big-endian order.
				byte offset = 40;

				ulong integerPart = 0;
				ulong fractPart = 0;

				for (int i = 0; i <= 3; i++)
				{
					integerPart = 256 * integerPart + ntpData[offset + i];
				}

				for (int i = 4; i <= 7; i++)
				{
					fractPart = 256 * fractPart + ntpData[offset + i];
				}
				// The fraction is in units of 1/2^32 of a second. For example, 0x80000000 adds 500
				// ms.
				ulong milliseconds = (integerPart * 1000 + (fractPart * 1000) / 0x100000000L);
				socket.Close();
				TimeSpan timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
				// NTP counts from 1900-01-01 UTC. The result is then shifted to local time using
				// the offset in effect at that date.
				DateTime dateTime = new DateTime(1900, 1, 1);
				dateTime += timeSpan;

				TimeSpan offsetAmount = TimeZone.CurrentTimeZone.GetUtcOffset(dateTime);
				return dateTime + offsetAmount;
			}
		}
	}
}
