/*
 * Links an account identifier at a bank to a BrimeMexAccountId, with notes and a creation time.
 */
using System;

namespace ZenviVia.Services
{
    public class BankAccountMapping
    {
        public string Bank { get; set; } = "";
        public string BankAccountId { get; set; } = "";
        public int BrimeMexAccountId { get; set; }
        public string Notes { get; set; } = "";
        public DateTime CreatedAt { get; set; }
    }
}
