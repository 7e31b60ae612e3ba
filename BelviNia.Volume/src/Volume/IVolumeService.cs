using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace BelviNia.Volume
{
    /// <summary>
    /// The REST interface that VolumeServiceHost serves with WebHttpBinding.
    /// </summary>
    [ServiceContract]
    public interface IVolumeService
    {
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Options();

        [OperationContract]
        [WebGet(UriTemplate = "fade?app={app}&seconds={seconds}&volume={volume}")]
        Stream Fade(string app, decimal seconds, string volume);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "set", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream Set(SetParam param);

        [OperationContract]
        [WebGet(UriTemplate = "get?app={app}")]
        Stream Get(string app);

        [OperationContract]
        [WebGet(UriTemplate = "map?name={name}&value={value}")]
        Stream Map(string name, string value);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "mute", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        Stream Mute(MuteParam param);

        [OperationContract]
        [WebGet(UriTemplate = "prefetch?url={url}")]
        Stream PreFetch(string url);
    }
}
