/*
 * Database connection test outcome: server, database, credential and schema flags plus a message.
 */
namespace Calritix.Bvas.Core.Interfaces.Persistence;

public sealed record DatabaseConnectionTestResult(
    bool Success,
    bool ServerReachable,
    bool DatabaseExisted,
    bool CredentialsValid,
    bool SchemaUpToDate,
    string Message);
