/*
 * Carries the outcome of a commercial CRM operation: the Ok factory marks success with optional
 * lead identifiers, while Fail marks failure with a message.
 */
using System;

namespace SyriVia.Services.Commercial
{
    public class CommercialCrmResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = null!;
        public long? LeadId { get; set; }
        public Guid? LeadGuid { get; set; }

        public static CommercialCrmResult Ok(long? leadId = null, Guid? leadGuid = null) =>
            new CommercialCrmResult { Success = true, LeadId = leadId, LeadGuid = leadGuid };

        /// <summary>
        /// Message is only set here, so a successful result leaves it null despite the non-null
        /// declaration.
        /// </summary>
        public static CommercialCrmResult Fail(string message) =>
            new CommercialCrmResult { Success = false, Message = message };
    }
}
