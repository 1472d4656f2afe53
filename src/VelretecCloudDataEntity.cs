using Cloud.Public.Entity;

namespace CALDEREN.TalraRix.BusinessLogic
{
    /// <summary>
    /// The API result of this project: success flag, message and record count set together.
    /// </summary>
    public class VelretecCloudDataEntity : CloudDataEntity
    {
        public VelretecCloudDataEntity(bool success, string messageInfo)
        {
            Success = success;
            MessageInfo = messageInfo;
        }

        public VelretecCloudDataEntity(bool success, string messageInfo, int recordCount) : this(success, messageInfo)
        {
            RecordCount = recordCount;
        }
    }
}
