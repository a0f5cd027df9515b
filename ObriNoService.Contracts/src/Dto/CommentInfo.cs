/*
 * A free-text comment paired with the time it was made.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    
    public class CommentInfo
    {
        public string Comment { get; set; }
        public DateTime CommentTime { get; set; }
    }
}
