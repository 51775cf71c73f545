/*
 * Defines a license as a raw payload plus its signature bytes.
 */
namespace Calritix.Platform.Common.Activation;

public sealed record ActivationLicense(byte[] Payload, byte[] Signature);
