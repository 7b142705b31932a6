/*
 * Plain data holders: JsonRsp wraps a JsonResult, which is non-null by default and carries the
 * integers isInstall, open and errcode.
 */
namespace SeldaRex {
    public class JsonRsp
    {
        private JsonResult _result = new JsonResult();
        public JsonResult result { get => _result; set => _result = value; }
    }

    public class JsonResult
    {
        public int isInstall { get; set; }
        public int open { get; set; }
        public int errcode { get; set; }
    }
}
