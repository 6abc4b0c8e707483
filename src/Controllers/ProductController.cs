/*
 * Two Web API actions wrap a product in a ResultMsg with an OK status and return it as a JSON
 * response, one serving fixed values and one echoing a posted body.
 */
using System.Net.Http;
using System.Web.Http;
using GalvoZa.WebApiCom;
using DBUtility;

namespace GalvoZa.Controllers
{
    public class ProductController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage GetProduct(string id)
        {
            // The product sent back is built from constant values.
            var product = new Product();
            product.Id = 1;
            product.Name = "哇哈哈";
            product.Count = 10;
            product.Price = 38.8;
            ResultMsg resultMsg = new ResultMsg();
            // status and msg both come from StatusCodeEnum.OK, so the numeric code and its text
            // stay paired.
            resultMsg.status = (int)StatusCodeEnum.OK;
            resultMsg.msg = StatusCodeEnum.OK.GetEnumText();
            resultMsg.data = product;
            return resultMsg.toJson();
        }
        [HttpPost]
        public HttpResponseMessage AddProudct(Product product)
        {
            ResultMsg resultMsg = new ResultMsg();
            resultMsg.status = (int)StatusCodeEnum.OK;
            resultMsg.msg = StatusCodeEnum.OK.GetEnumText();
            // The posted product goes back in data unchanged.
            resultMsg.data = product;
            return resultMsg.toJson();
        }
    }
}
