// Stand-in for the licence server of the network licence, which cannot be had: an ILicenseService
// host on net.tcp (SecurityMode.None) that refuses every request, its reply's first byte being 1.
// Tests host it in process on 127.0.0.1; on its own it takes the address as its argument:
//   mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe net.tcp://127.0.0.1:8765/license
using System;
using System.ServiceModel;
using System.Threading;
using Licensing;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
internal class RefusingLicenseServer : ILicenseService
{
	public byte[] RequestSerialKey(byte[] request)
	{
		return new byte[] { 1 };
	}

	internal static ServiceHost Start(string address)
	{
		ServiceHost host = new ServiceHost(new RefusingLicenseServer(), new Uri(address));
		host.AddServiceEndpoint(typeof(ILicenseService), new NetTcpBinding(SecurityMode.None), "");
		host.Open();
		return host;
	}

	private static void Main(string[] args)
	{
		Start(args[0]);
		Console.WriteLine("Refusing every licence request at " + args[0]);
		Thread.Sleep(Timeout.Infinite);
	}
}
