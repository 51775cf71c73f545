/*
 * Supplies the current tenant id, or null when none is available.
 */
using System;

namespace Calritix.Platform.Activation.Ui;

public interface ICurrentTenantIdProvider
{
  Guid? TryGetCurrentTenantId();
}
