/*
 * Message names of the IrpRef protocol. Most Get_ names are paired with a result name, such as
 * Get_User_List and User_List, and they cover capabilities, hierarchies, users, nodes, CSRs,
 * private keys, certificates, PKCS12 archives, key archives and OIDC parameters.
 */
namespace ObteVo.IrpRef.Model
{
    public enum MessageList
    {
        Get_Capabilities, Capabilities, STARTTLS, UPA, Quit,
        Get_Hierarchy_List, Hierarchy_List, Get_Hierarchy, Hierarchy,
        Get_CA_Certs, CA_Certificates,
        Create_User, Update_User, Get_User_List, User_List, Get_User, User_Info, Delete_User,
        Create_Node, Update_Node, Get_Node_List, Node_List, Get_Node, Node_Info, Delete_Node,
        Get_CSR_List, CSR_List, Get_CSR, CSR, Put_CSR, Delete_CSR,
        Get_PrivateKey_List, PrivateKey_List, Get_PrivateKey, PrivateKey, Put_PrivateKey, Delete_PrivateKey,
        Get_Certificate_List, Certificate_List, Get_Certificate, Certificate, Put_Certificate, Delete_Certificate,
        Renew_Certificate, Revoke_Certificate, Check_Certificate_Status, Certificate_Status,
        Get_PKCS12_List, PKCS12_List, Get_PKCS12, PKCS12, Put_PKCS12, Delete_PKCS12,
        Request_Status, Get_Certificate_Status, Get_KEA_Cert, Get_KeyArchive, Put_KeyArchive, Get_OIDC_Params
    }
}
