/*
 * Request shape carrying account command tokens. The nested Account pairs an account ID with an
 * access token.
 */
using System;
using System.Collections.Generic;
using SharedKernel.GlobalModels;

namespace SyreRix.Forms.Manifests {
    public class ManifestRequestModel {
        public List<AccountCommandModel> AccountTokens { get; set; }

        public class Account {
            public Guid AccountID { get; set; }
            public string AccessToken { get; set; }
        }
    }
}
