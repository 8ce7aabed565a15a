// Stand-in for the portable part of the Branch deep-link SDK (BranchXamarinSDK): the session callback
// interface and the objects a resolved link is handed over as. BranchAndroid.Init (stubs/Android)
// turns a link into a BranchUniversalObject whose custom metadata are the link's query parameters.
using System.Collections.Generic;

namespace BranchXamarinSDK
{
    public interface IBranchBUOSessionInterface
    {
        void InitSessionComplete(BranchUniversalObject buo, BranchLinkProperties blp);

        void SessionRequestError(BranchError error);
    }

    public class BranchUniversalObject
    {
        public BranchContentMetadata metadata = new BranchContentMetadata();
    }

    public class BranchContentMetadata
    {
        readonly Dictionary<string, string> _customMetadata = new Dictionary<string, string>();

        public void AddCustomMetadata(string key, string value) => _customMetadata[key] = value;

        public Dictionary<string, string> GetCustomMetadata() => _customMetadata;
    }

    public class BranchLinkProperties
    {
    }

    public class BranchError
    {
    }
}
