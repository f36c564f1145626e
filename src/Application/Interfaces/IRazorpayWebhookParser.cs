/*
 * Turns a raw webhook request body, given as bytes, into one typed Razorpay event.
 */
using System;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;

internal interface IRazorpayWebhookParser
{
    RazorpayWebhookEvent Parse(ReadOnlySpan<byte> body);
}
