/*
 * Defines order-related codes. ShowOrderDetailEnum chooses whether an order detail view is hidden,
 * shown or updated. CMD_ACTION numbers order actions from 0 to 13, with 1 to 6 for one side and 7
 * to 13 for the other.
 */
namespace VelreNex.DraroRia
{
    public enum ShowOrderDetailEnum
    {
        hide = 0,
        show = 1,
        update = 2,
    }

    public enum CMD_ACTION
    {
        Null_action = 0, //null
        Master_Rejection_of_orders = 1, //大佬拒单
        Master_Refusal_of_refund = 2, //大佬拒绝退款
        Master_Prove_evidence = 3, //大佬举证
        Master_Confirmation_of_orders = 4, //大佬确认接单
        Master_Immediate_service = 5, //大佬立即服务中
        Master_Agree_to_refund = 6, //大佬同意打款
        Boss_Cancellation_of_order = 7, //老板取消订单
        Boss_Application_for_refund = 8, //老板申请打款
        Boss_Denial_of_service = 9, //老板拒绝服务确认
        Boss_Appeal = 10, //老板申诉
        Boss_Payment_of_orders = 11, //老板支付订单
        Boss_Consent_service = 12, //老板同意服务确认
        Boss_Complete_the_order = 13 //老板大佬完成订单
    }
}
