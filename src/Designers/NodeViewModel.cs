/*
 * Wraps an OPC UA node as a tree item whose children are browsed on demand from the server
 * connection, passing the same connection to each child so the whole tree loads lazily.
 */
using System.Collections.ObjectModel;

namespace CYVIVEX.Interface.Module.OPCUA.Designers
{
    public class NodeViewModel
    {
        OpcUaNode _node;
        ObservableCollection<NodeViewModel> _children = new ObservableCollection<NodeViewModel>();
        OpcUaServerConnection _connection;

        public NodeViewModel(OpcUaNode node, OpcUaServerConnection connection)
        {
            _node = node;
            _connection = connection;
        }

        public OpcUaNode UANode
        {
            get { return _node; }
        }
        void LoadNextLevel()
        {
            _children.Clear();
            if (_node != null && _connection != null)
            {
                foreach (var item in _connection.Browse(_node))
                {
                    NodeViewModel node = new NodeViewModel(item, _connection);
                    _children.Add(node);
                }
            }
        }

        /// <summary>
        /// Every read clears and browses again, so each access costs a server call; a null node or
        /// connection gives an empty list.
        /// </summary>
        public ObservableCollection<NodeViewModel> ChildNodes
        {
            get
            {
                LoadNextLevel();
                return _children;
            }
        }
    }
}
