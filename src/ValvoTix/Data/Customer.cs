/*
 * A customer record keyed by Id, with one required phone number, two optional extra numbers, and
 * an optional name, address and note.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValvoTix.Data
{
    public class Customer
    {
        [Key]
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string PhoneNumber { get; set; }
        public string? PhoneNumber2 { get; set; }
        public string? PhoneNumber3 { get; set; }
        public string? Address { get; set; }
        public string? Note { get; set; }
    }
}
