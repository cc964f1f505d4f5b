/*
 * Plain data holders for a purchase request, with its computed total, and for the outcome of a
 * login attempt.
 */
using System;

namespace Authh
{
    public class PurchaseRequest
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string Category { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Computed on each read, not stored; for example, Quantity 3 and Price 12.50 give 37.50.
        /// </summary>
        public decimal Total => Quantity * Price;
        public string Supplier { get; set; }
        public int DeliveryDays { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int DisplayNumber { get; set; }
    }

    public class LoginResult
    {
        public bool Success { get; set; }
        public User User { get; set; }
        public string ErrorMessage { get; set; }
    }
}
