/*
 * Holds one product record as public serializable fields, keeping dates, billing cycle and status
 * as plain strings with no parsing or checks.
 */
using System;

namespace welsaTor
{
    [Serializable]
    public class Product
    {
        public string productName;
        public int productId;
        public string billingCycle;
        public int serviceId;
        public string regDate;
        public string status;
        public string suspenduntil;
    }
}
