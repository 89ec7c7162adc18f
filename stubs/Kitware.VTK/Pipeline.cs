// Stand-in for VTK (ActiViz .NET, VTK 5 API): the pipeline. An algorithm pulls its inputs up to
// date on Update; by default its output is its input handed on unchanged when both are the same
// kind of data, else it stays empty.
using System.Collections.Generic;
using System.Linq;

namespace Kitware.VTK
{
    public class vtkAlgorithmOutput : vtkObject
    {
        private readonly vtkAlgorithm _producer;

        internal vtkAlgorithmOutput(vtkAlgorithm producer)
        {
            _producer = producer;
        }

        public vtkAlgorithm GetProducer() => _producer;
    }

    public class vtkAlgorithm : vtkObject
    {
        private readonly List<vtkAlgorithmOutput> _inputs = new List<vtkAlgorithmOutput>();
        private vtkAlgorithmOutput _outputPort;
        private vtkDataObject _output;
        private ulong _executed;

        public void SetInputConnection(vtkAlgorithmOutput input)
        {
            _inputs.Clear();
            if (input != null) _inputs.Add(input);
            Modified();
        }

        public void AddInputConnection(vtkAlgorithmOutput input)
        {
            _inputs.Add(input);
            Modified();
        }

        // An input for a numbered slot (vtkImageMathematics' Input1 and Input2).
        protected void SetInputConnectionAt(int index, vtkAlgorithmOutput input)
        {
            while (_inputs.Count <= index) _inputs.Add(null);
            _inputs[index] = input;
            Modified();
        }

        // VTK 5: the data is connected through its producer's port.
        public void SetInput(vtkDataObject input) => SetInputConnection(input?.GetProducerPort());

        public vtkAlgorithmOutput GetInputConnection(int port, int index)
        {
            return index < _inputs.Count ? _inputs[index] : null;
        }

        public int GetNumberOfInputConnections(int port) => _inputs.Count;

        public vtkAlgorithmOutput GetOutputPort() => _outputPort ?? (_outputPort = new vtkAlgorithmOutput(this));

        public vtkDataObject GetOutputDataObject(int port)
        {
            if (_output == null) SetOutputDataObject(CreateOutput());
            return _output;
        }

        protected void SetOutputDataObject(vtkDataObject output)
        {
            _output = output;
            if (output != null) output.ProducerPort = GetOutputPort();
        }

        // The kind of data this algorithm produces; none for mappers and writers.
        protected virtual vtkDataObject CreateOutput() => null;

        // The data on an input connection, brought up to date.
        protected vtkDataObject GetInputData(int index)
        {
            if (index >= _inputs.Count || _inputs[index] == null) return null;
            vtkAlgorithm producer = _inputs[index].GetProducer();
            producer.Update();
            return producer.GetOutputDataObject(0);
        }

        // Runs again only when the algorithm or the data on one of its inputs changed since the
        // last run, so changes made to the output afterwards stay.
        public virtual void Update()
        {
            bool stale = _executed == 0 || GetMTime() > _executed;
            foreach (vtkAlgorithmOutput input in _inputs.Where(i => i != null))
            {
                input.GetProducer().Update();
                vtkDataObject data = input.GetProducer().GetOutputDataObject(0);
                if (data != null && data.GetMTime() > _executed) stale = true;
            }
            if (!stale) return;
            RequestData();
            _executed = NextTime();
        }

        protected virtual void RequestData()
        {
            vtkDataObject output = GetOutputDataObject(0);
            vtkDataObject input = GetInputData(0);
            if (output != null && output.GetType().IsInstanceOfType(input)) output.ShallowCopy(input);
        }
    }

    public class vtkTrivialProducer : vtkAlgorithm
    {
        public static vtkTrivialProducer New() => new vtkTrivialProducer();

        public void SetOutput(vtkDataObject data)
        {
            SetOutputDataObject(data);
            Modified();
        }
    }

    public class vtkImageAlgorithm : vtkAlgorithm
    {
        protected override vtkDataObject CreateOutput() => vtkImageData.New();
        public vtkImageData GetOutput() => (vtkImageData)GetOutputDataObject(0);
    }

    public class vtkPolyDataAlgorithm : vtkAlgorithm
    {
        protected override vtkDataObject CreateOutput() => vtkPolyData.New();
        public vtkPolyData GetOutput() => (vtkPolyData)GetOutputDataObject(0);
    }
}
