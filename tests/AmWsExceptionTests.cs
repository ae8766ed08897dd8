/*
 * Checks that AmWsException builds a SOAP client fault whose message joins the type name with the
 * given text. Its detail element holds an exception node with the type's number and, only when an
 * inner exception is given, that exception's HResult.
 */
using System;
using System.Web.Services.Protocols;
using Xunit;

namespace Mimerex.AssetWebService.Tests
{
    public class AmWsExceptionTests
    {
        [Fact]
        public void AClientFaultCarriesTheTypeAndTheInnerHResultInItsDetail()
        {
            var inner = new InvalidOperationException("inner");
            var fault = new AmWsException(AmWsException.Type.ComputerNotFound, "PC-1", inner);

            Assert.Equal(SoapException.ClientFaultCode, fault.Code);
            Assert.Equal("ComputerNotFound: PC-1", fault.Message);
            Assert.Same(inner, fault.InnerException);
            Assert.Equal(SoapException.DetailElementName.Name, fault.Detail.LocalName);
            Assert.Equal("10", fault.Detail["exception"]["type"].InnerText);
            Assert.Equal(inner.HResult.ToString(), fault.Detail["exception"]["hresult"].InnerText);
            // The actor names the method that created the fault, so here it must contain this
            // test's own name.
            Assert.Contains(nameof(AClientFaultCarriesTheTypeAndTheInnerHResultInItsDetail), fault.Actor);
        }

        [Fact]
        public void WithoutAnInnerExceptionTheDetailHasNoHResult()
        {
            var fault = new AmWsException(AmWsException.Type.InvalidSession);

            Assert.Equal("InvalidSession", fault.Message);
            Assert.Equal("16", fault.Detail["exception"]["type"].InnerText);
            Assert.Null(fault.Detail["exception"]["hresult"]);
        }
    }
}
