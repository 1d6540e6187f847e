/*
 * Bundles a byte payload and an IP address string as event arguments.
 */
namespace com.milefen.dorvatro.util
{
	using System;

	public class UdpEventAgrs : EventArgs
	{
		public byte[] mData
		{
			get;
			set;
		}
		public string mIp
		{
			get;
			set;
		}
		public UdpEventAgrs(byte[] data, string ip)
		{
			// Keeps the caller's array reference, so later changes to that array show here.
			this.mData = data;
			this.mIp = ip;
		}
	}
}
