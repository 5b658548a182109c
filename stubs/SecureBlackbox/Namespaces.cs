// Stand-in for namespaces of the crypto library that the app imports but names nothing from; each holds
// one empty type so the imports resolve.
namespace SBOCSPClient { public static class TSBOCSPClientUnit { } }
namespace SBCertValidation { public static class TSBCertValidationUnit { } }
namespace SecureBlackbox.HTTP { public static class TSBHTTPUnit { } }
namespace SecureBlackbox.Base { public static class TSBBaseUnit { } }
namespace SecureBlackbox.SSLClient { public static class TSBSSLClientUnit { } }
namespace SecureBlackbox.SSLCommon { public static class TSBSSLCommonUnit { } }
namespace SecureBlackbox.OCSP { public static class TSBOCSPUnit { } }
