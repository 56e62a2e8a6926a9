/*
 * Holds one row of the result set that the module settings select call returns. The mapping
 * attribute on each property names the private field to fill and the column's SQL type, and its
 * NOT NULL marks match which properties can hold null.
 */
namespace zalvaRel {
    
    
    public class mp_ModuleSettings_SelectResult {
        
        /// <summary>
        /// Nullable because the column is not marked NOT NULL.
        /// </summary>
        private System.Nullable<System.Guid> _ModuleGuid;
        
        private int _ModuleID;
        
        private string _SettingName;
        
        private string _SettingValue;
        
        public mp_ModuleSettings_SelectResult() {
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModuleGuid", DbType="UniqueIdentifier")]
        public System.Nullable<System.Guid> ModuleGuid {
            get {
                return this._ModuleGuid;
            }
            set {
                // Assigns only when the value differs, and nothing else happens on set, as the
                // class raises no change events.
                if ((this._ModuleGuid != value)) {
                    this._ModuleGuid = value;
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ModuleID", DbType="Int NOT NULL")]
        public int ModuleID {
            get {
                return this._ModuleID;
            }
            set {
                if ((this._ModuleID != value)) {
                    this._ModuleID = value;
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SettingName", DbType="NVarChar(50) NOT NULL")]
        public string SettingName {
            get {
                return this._SettingName;
            }
            set {
                if ((this._SettingName != value)) {
                    this._SettingName = value;
                }
            }
        }
        
        /// <summary>
        /// NVarChar(MAX) without NOT NULL, so a setting may have a null value, while SettingName is
        /// required and limited to 50 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SettingValue", DbType="NVarChar(MAX)")]
        public string SettingValue {
            get {
                return this._SettingValue;
            }
            set {
                if ((this._SettingValue != value)) {
                    this._SettingValue = value;
                }
            }
        }
    }
}
