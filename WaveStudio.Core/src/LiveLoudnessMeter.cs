/*
 * Measures running loudness and stereo correlation of streamed stereo audio. Process filters each
 * frame per channel and accumulates filtered power plus raw left/right products into a partial
 * block. Every BlockFrames frames, CommitBlock pushes that block into four parallel ring buffers
 * of ShortTermBlocks slots. Momentary, ShortTerm and Correlation read the latest completed blocks
 * from those rings on demand.
 */
using WaveStudio.Core.Dsp; namespace WaveStudio.Core.Metering;
public struct KWeightingFilter{
    private double sx1,sx2,sy1,sy2,hx1,hx2,hy1,hy2;
    /// <summary>
    /// Two cascaded biquad sections; the second has numerator 1, -2, 1, and each section's output
    /// passes through Denormals.Flush before becoming state.
    /// </summary>
    public double Process(double x){
        double y=1.53512485958697*x-2.69169618940638*sx1+1.19839281085285*sx2+1.69065929318241*sy1-0.73248077421585*sy2;
        y=Denormals.Flush(y);sx2=sx1;sx1=x;sy2=sy1;sy1=y;
        double v=y-2*hx1+hx2+1.99004745483398*hy1-0.99007225036621*hy2;v=Denormals.Flush(v);hx2=hx1;hx1=y;hy2=hy1;hy1=v;
        return v;
    }
    public void Reset()=>this=default;
}
public sealed class LiveLoudnessMeter{
    public const int BlockFrames=4800;public const int ShortTermBlocks=30;public const int MomentaryBlocks=4;public const int CorrelationBlocks=3;
    private readonly double[] power=new double[ShortTermBlocks],products=new double[ShortTermBlocks],leftEnergy=new double[ShortTermBlocks],rightEnergy=new double[ShortTermBlocks];
    private KWeightingFilter leftFilter,rightFilter;private int filled,next;
    private double partialPower,partialLR,partialLL,partialRR;private int partialFrames;
    public void Reset(){leftFilter.Reset();rightFilter.Reset();filled=0;next=0;partialPower=partialLR=partialLL=partialRR=0;partialFrames=0;}
    /// <summary>
    /// Only min(left, right) frames are used, and each pass takes just enough frames to finish the
    /// current block. For example, with 4000 frames pending and 2000 supplied, 800 complete a block
    /// and the remaining 1200 start the next.
    /// </summary>
    public void Process(ReadOnlySpan<float> left,ReadOnlySpan<float> right){int frames=Math.Min(left.Length,right.Length);for(int i=0;i<frames;)
        {int count=Math.Min(frames-i,BlockFrames-partialFrames);double mean=0,lr=0,ll=0,rr=0;
            for(int j=i;j<i+count;j++){double l=left[j],r=right[j],fl=leftFilter.Process(l),fr=rightFilter.Process(r);mean+=fl*fl+fr*fr;lr+=l*r;ll+=l*l;rr+=r*r;}
            partialPower+=mean;partialLR+=lr;partialLL+=ll;partialRR+=rr;partialFrames+=count;i+=count;
            if(partialFrames==BlockFrames)CommitBlock();}}
    public void Process(AudioData audio)=>Process(audio.Left,audio.Right);
    private void CommitBlock(){power[next]=partialPower/BlockFrames;products[next]=partialLR;leftEnergy[next]=partialLL;rightEnergy[next]=partialRR;next=(next+1)%ShortTermBlocks;filled=Math.Min(ShortTermBlocks,filled+1);partialPower=partialLR=partialLL=partialRR=0;partialFrames=0;}
    /// <summary>
    /// Walks backward from the slot before next; with next=0 and blocks=4 it sums slots 29, 28, 27
    /// and 26.
    /// </summary>
    private double Recent(double[] values,int blocks){double sum=0;for(int i=1;i<=blocks;i++)sum+=values[(next-i+ShortTermBlocks)%ShortTermBlocks];return sum;}
    /// <summary>
    /// The negated comparison also rejects NaN, and readings at or below -70 yield null.
    /// </summary>
    private double? Lufs(int blocks){double mean=Recent(power,blocks)/blocks;if(!(mean>1e-12))return null;double v=-0.691+10*Math.Log10(mean);return v>-70?v:null;}
    public double? Momentary=>filled<MomentaryBlocks?null:Lufs(MomentaryBlocks);
    /// <summary>
    /// Needs as many blocks as Momentary but averages over every filled block, up to 30.
    /// </summary>
    public double? ShortTerm=>filled<MomentaryBlocks?null:Lufs(filled);
    /// <summary>
    /// Uses unweighted samples from at most the last 3 blocks and clamps the ratio into [-1, 1].
    /// </summary>
    public double? Correlation{get{int n=Math.Min(filled,CorrelationBlocks);if(n<=0)return null;double le=Recent(leftEnergy,n),re=Recent(rightEnergy,n);if(!(le>1e-9)||!(re>1e-9))return null;return Math.Min(1,Math.Max(-1,Recent(products,n)/Math.Sqrt(le*re)));}}
}
