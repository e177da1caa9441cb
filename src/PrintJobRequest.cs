/*
 * Request body naming a printer IP address and port, plus a list of strings for the job.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

public class PrintJobRequest
{
    [JsonConstructor]
    public PrintJobRequest()
    {
    }

    public required string ipAddress { get; set; }

    public int port { get; set; }

    public required List<string> printObject { get; set; }
}
