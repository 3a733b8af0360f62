/*
 * Shows the client's basic calls against the servers named in configuration. It stores a string
 * and a serializable object and reads each back typed, sets a counter to 10 and increments it,
 * then asks for three keys at once.
 */
using System;
using Netcached;

namespace Example
{
    /// <summary>
    /// Stored as an object value by Set and read back with Get&lt;Customer&gt;.
    /// </summary>
    [Serializable]
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            // The servers and compression settings come from the netcached section of App.config
            using (MemcachedClient client = MemcachedClient.CreateFromConfiguration())
            {
                client.Set("greeting", "Hello from memcached");
                Console.WriteLine("greeting: " + client.Get<string>("greeting"));

                client.Set("customer", new Customer { Id = 7, Name = "Ada" });
                Customer customer = client.Get<Customer>("customer");
                Console.WriteLine("customer: " + customer.Id + " " + customer.Name);

                client.InitializeCounter("visits", 10);
                // The counter starts at 10, so this prints 15.
                Console.WriteLine("visits: " + client.Increment("visits", 5));

                // Only keys a server holds come back as items, so "missing" prints nothing.
                foreach (RetrievedItem item in client.Get(new[] { "greeting", "visits", "missing" }))
                {
                    Console.WriteLine("multi-get " + item.Key + ": " + item.Item);
                }
            }
        }
    }
}
