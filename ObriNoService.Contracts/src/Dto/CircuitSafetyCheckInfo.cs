/*
 * Records when a circuit safety check was made and who made it.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    
    public class CircuitSafetyCheckInfo
    {
        public DateTime WhenChecked {get;set;}
        public string CheckedBy {get;set;}
    }
}
