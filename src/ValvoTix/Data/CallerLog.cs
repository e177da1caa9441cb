/*
 * A caller log entry holds an id and a timestamp set at creation, the caller's number, an optional
 * name and an optional customer link.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValvoTix.Data
{
    public class CallerLog
    {
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();
        public string PhoneNumber { get; set; }
        public string? Name { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public Guid? CustomerId { get; set; }
    }
}
