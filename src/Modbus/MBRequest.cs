/*
 * Wraps one Modbus packet as a queued request with a priority, a callback that takes the request,
 * the answer and user data, and an answered flag. Requests sort by priority in descending order.
 * Two requests of the same runtime type are equal when their packets are equal, and the hash code
 * also comes from the packet.
 */
using System;

namespace CytaVel.Modbus
{
    public class MBRequest : IComparable<MBRequest>
    {
        public delegate void handleAnswer(MBPacket request,MBPacket answer,object user_data);
        public int priority;
        public bool answered;

        //instant executing
        private bool instant;


        private int retry;
        public object user_data;
        public MBPacket packet;

        public handleAnswer callback;

        public MBPacket Packet { get => packet; }
        public handleAnswer Callback { get => callback; }

        /// <summary>
        /// Starts at LOW_PRIORITY with an empty packet, no callback and no user data.
        /// </summary>
        public MBRequest()
        {
            priority = PriorityConsts.LOW_PRIORITY;
            answered = false;

            instant = false;
            user_data = null;
            callback = null;

            packet = new MBPacket();

            retry = 0;

        }

        public MBRequest(MBPacket pack, int prior, handleAnswer cb)
        {
            
            packet = pack;
            priority = prior;
            callback = cb;
            answered = false;
            instant = false;

            user_data = null;
            retry = 0;
        }


        /// <summary>
        /// A higher priority compares as smaller, so an ascending sort puts it first. For example,
        /// priority 3 against 1 returns -1.
        /// </summary>
        public int CompareTo(MBRequest o)
        {
            
            if (this.priority < o.priority)
                return 1;
            else if (this.priority == o.priority)
                return 0;
            else
                return -1;
        }

        public override int GetHashCode()
        {
           return packet.GetHashCode();
        }

        /// <summary>
        /// Requests of a different runtime type, or null, are never equal; otherwise only the
        /// packets are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj == null)||(!this.GetType().Equals(obj.GetType())))
            {
                return false;
            }
            else
            {
                MBRequest p = (MBRequest)obj;
                return packet.Equals(p.packet);
            }
        }

        
    }
}
