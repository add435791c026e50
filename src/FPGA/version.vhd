library ieee;
use ieee.std_logic_1164.all;

package version is
  constant VERSION: std_logic_vector(7 downto 0) := X"0C";
end package version;
