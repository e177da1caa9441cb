/*
 * Entity Framework Core context that exposes customers and caller logs and ties the two tables
 * together through a nullable foreign key.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace ValvoTix.Data
{
    public class TalteFenDbContext : DbContext
    {
        public TalteFenDbContext(DbContextOptions<TalteFenDbContext> options)
            : base(options)
        {
        }

        public DbSet<Customer> Customers { get; set; }
        public DbSet<CallerLog> CallerLogs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Neither entity has a navigation property, so only the CustomerId column joins them,
            // and a log with a null CustomerId is valid.
            modelBuilder.Entity<CallerLog>()
                .HasOne<Customer>()
                .WithMany()
                .HasForeignKey(c => c.CustomerId)
                .IsRequired(false);
        }
    }
}
