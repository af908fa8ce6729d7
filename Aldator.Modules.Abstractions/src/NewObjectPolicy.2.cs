/*
 * Expiration settings for new objects; the type is Sliding unless set otherwise.
 */
using System;

namespace Aldator.Modules.Abstractions
{
    public class NewObjectPolicy
    {
        public TimeSpan Expiration { get; init; }
        public ExpirationType ExpirationType { get; init; } = ExpirationType.Sliding;
    }
}
