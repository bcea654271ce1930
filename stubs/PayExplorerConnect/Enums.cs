// Stand-in for the payment-terminal SDK: the enum values that SaleSystemDemo names, one spelling each.
namespace PayExplorerConnect
{
    public enum ResponseCode
    {
        SUCCEED,
        FAILED
    }

    public enum TransactionType
    {
        sale,
        preAuth,
        refund
    }

    public enum ISO4217ActiveCurrency
    {
        USD
    }

    public enum CardDataReadingCode
    {
        ContactlessICC
    }

    public enum CardAccountTypeCode
    {
        credit,
        checking
    }

    public enum AttendanceContextCode
    {
        ECommerce
    }

    public enum UnitOfMeasureCode
    {
        count
    }

    public enum ReceiptOutputTarget
    {
        Merchant,
        Customer,
        CustomerDisplay
    }

    public enum MsgCapabilityOutputFormatCode
    {
        PrintFormat
    }

    public enum OutputFormatCode
    {
        PlainText
    }

    public enum ReversalReasonCode
    {
        customerCancellation
    }

    public enum TypeOfAmountCode
    {
        capture
    }

    public enum ReconciliationTypeCode
    {
        eodForDateAndTime
    }

    public enum ConnectionMethod
    {
        USB,
        LAN,
        UART
    }

    /// <summary>
    /// The order is the demo's combo order, because MainForm casts the selected index.
    /// </summary>
    public enum RememberStrategy
    {
        ChooseEveryTime,
        RememberThisService,
        RememberThisTerminal
    }

    public enum ServiceTypes
    {
        ALL
    }

    public enum TerminalCommunicationType
    {
        LAN,
        Serial
    }

    public enum EventToNotify
    {
        CardInserted,
        Abort
    }
}
