using System;
using IpApiClient.Client;

// Looks up each address given on the command line and prints the answer or the error.
using var client = new IpClient();
foreach (var ip in args)
{
    var result = client.GetIpInfo(ip);
    if (!result.Success)
    {
        Console.WriteLine($"{ip}: error: {result.Error.Message}");
        continue;
    }
    var info = result.Data;
    Console.WriteLine(info.Status == "success"
        ? $"{ip}: {info.Country} ({info.CountryCode}), {info.RegionName}, {info.City}, {info.Isp}, {info.As}"
        : $"{ip}: {info.Status}: {info.Message}");
}
