using System.Collections.Generic;
using System.Text;

using App.Credentials;

namespace Codec
{
    /// <summary>
    /// A web station 2 configuration plan. Each step: name length (1 byte), ASCII name, then
    /// service id, sequence and data length (16 bits each), then the data; steps follow each
    /// other to the end of the plan.
    /// </summary>
    public class UpdatePlan
    {
        public List<PlanStep> Steps = new List<PlanStep>();

        public void Parse(byte[] plan)
        {
            int pos = 0;
            while (pos < plan.Length)
            {
                int nameLength = plan[pos];
                if (plan.Length - pos < 7 + nameLength)
                    throw new StateException("data too short for plan step");

                PlanStep step = new PlanStep();
                step.Name = Encoding.ASCII.GetString(plan, pos + 1, nameLength);
                pos += 1 + nameLength;
                step.Service = ByteConverter.ToUInt16(plan, pos);
                step.Sequence = ByteConverter.ToUInt16(plan, pos + 2);
                int dataLength = ByteConverter.ToUInt16(plan, pos + 4);
                pos += 6;
                if (plan.Length - pos < dataLength)
                    throw new StateException("data too short for plan step");

                step.Data = new byte[dataLength];
                System.Array.Copy(plan, pos, step.Data, 0, dataLength);
                pos += dataLength;
                Steps.Add(step);
            }
        }
    }
}
