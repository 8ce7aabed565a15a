/*
 * The request body for one month's trips: the account tokens plus the month and year.
 */
using System.Collections.Generic;
using SharedKernel.GlobalModels;

namespace SyreRix.Forms.Manifests
{
    public class ManifestsListQuery
    {
        public List<AccountCommandModel> AccountTokens { get; set; }

        public int Month { get; set; }

        public int Year { get; set; }
    }
}
