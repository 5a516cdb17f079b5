/*
 * Declares saving, loading and deleting AwsSecretCredentials keyed by a connection Guid; Load may
 * return null.
 */
using System;
using RdsDataStudio.Core.Models;

namespace RdsDataStudio.Core.Services;

public interface ICredentialStore
{
    void Save(Guid connectionId, AwsSecretCredentials credentials);
    AwsSecretCredentials? Load(Guid connectionId);
    void Delete(Guid connectionId);
}
