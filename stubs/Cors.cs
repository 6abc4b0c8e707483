// Stand-in: Microsoft.AspNet.WebApi.Cors is not served here and no type of it is used;
// this only declares the namespace that the controllers' `using System.Web.Http.Cors;` names.
namespace System.Web.Http.Cors { }
