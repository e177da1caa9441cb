/*
 * Caller-ID payload sent to WebSocket clients: the number, optional customer details, the call
 * time and an optional customer id.
 */
using System;

namespace ValvoTix.Models
{
    public class CallerIdData
    {
        public string? PhoneNumber { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerAddress { get; set; }
        public string? Note { get; set; }
        public DateTime CallTime { get; set; }
        public Guid? CustomerId { get; set; }
    }
}
