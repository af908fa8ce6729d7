/*
 * Holds one process-wide HttpContextAccessor, created lazily and thread-safely on the first use of
 * Instance.
 */
using Microsoft.AspNetCore.Http;
using System;

namespace Aldator.Modules.WebService.Api
{
    public static class StaticHttpContextAccessor
    {
        private static readonly Lazy<IHttpContextAccessor> lazy = new Lazy<IHttpContextAccessor>(()=>new HttpContextAccessor());

        public static IHttpContextAccessor Instance => lazy.Value;
    }
}
