using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Client
{
    public abstract class BootstrapGatewayProvider
    {
        public string AldatorStoreName { get; private set; }

        public BootstrapGatewayProvider(string aldatorStoreName)
        {
            AldatorStoreName = aldatorStoreName ?? throw new ArgumentNullException(nameof(aldatorStoreName));
        }

        public abstract Task<IEnumerable<BootstrapGateway>> GetAsync();
    }
}
