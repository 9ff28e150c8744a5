using System.IO;
using System.ServiceModel;
using TA.TAES.EnterpriseServiceHost;

namespace TA.TAES.CmsService
{
    /// <summary>
    /// The contract of the CMS service.
    /// </summary>
    [ServiceContract]
    public interface ICMSService
    {
        /// <summary>
        /// Initializes the core.
        /// </summary>
        [OperationContract]
        void InitializeCore();
    }

    /// <summary>
    /// The CMS service hosted by the enterprise service.
    /// </summary>
    public class CMSService : ICMSService
    {
        /// <summary>
        /// Initializes the core; creates the repository folder of the application path.
        /// </summary>
        public void InitializeCore()
        {
            Directory.CreateDirectory(new EnterpriseService().GetApplicationPath());
        }
    }
}
