/*
 * Pricing-specific exception carrying a message and, optionally, the underlying exception that
 * caused it.
 */
using System;

namespace TokensUsage.Core.Pricing;

public sealed class PricingException : Exception
{
    public PricingException(string message) : base(message) { }
    public PricingException(string message, Exception inner) : base(message, inner) { }
}
